/*
 * Parses a backend JSON payload into a sorted user list and a list of profit-and-loss rows. It can
 * also merge the two into a ranked table that gives idle users a zero row. Missing or mistyped
 * fields become empty strings or zeros rather than errors. Sample builds the same shape without
 * any JSON.
 */
using System.Text.Json;

namespace RensaVio.Services;

public sealed record PlRow(long UserId, string Username, double Realised, double M2m, double Total);

/// <summary>Users + P&amp;L rows parsed from backend responses.</summary>
public sealed class ProfitLossData
{
    /// <summary>
    /// Kept in label order by Parse; RowsWithAllUsers reads it to find users with no row.
    /// </summary>
    public List<UserOption> Users { get; } = new();
    /// <summary>
    /// Kept in payload order; ordering happens only in RowsWithAllUsers.
    /// </summary>
    public List<PlRow> Rows { get; } = new();

    public static ProfitLossData Parse(JsonElement root)
    {
        var d = new ProfitLossData();
        if (root.TryGetProperty("users", out var users) && users.ValueKind == JsonValueKind.Array)
        {
            foreach (var u in users.EnumerateArray())
            {
                // A user without an integer "id" is dropped, not given a default id.
                if (!u.TryGetProperty("id", out var id) || !id.TryGetInt64(out var i)) continue;
                d.Users.Add(new UserOption(i, Str(u, "label").ToUpperInvariant()));
            }
            // Sorting after uppercasing, so ordering ignores the case the backend sent.
            d.Users.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        }

        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (var r in rows.EnumerateArray())
            {
                // A row lacking an integer "user_id" is kept under id 0.
                var uid = r.TryGetProperty("user_id", out var uidEl) && uidEl.TryGetInt64(out var v) ? v : 0;
                d.Rows.Add(new PlRow(
                    uid,
                    Str(r, "username").ToUpperInvariant(),
                    Num(r, "realized_pl"),
                    Num(r, "mtm_pl"),
                    Num(r, "netpl")));
            }
        return d;
    }

    /// <summary>P&amp;L rows plus a zero-filled row for each user without activity
    /// (only <paramref name="onlyUser"/>, or all users when null or 0).
    /// Sorted by total P&amp;L, gainers first.</summary>
    public List<PlRow> RowsWithAllUsers(long? onlyUser)
    {
        var combined = new List<PlRow>(Rows);
        // The onlyUser filter below applies only to added zero rows; every parsed row is kept
        // whatever onlyUser is.
        var seen = Rows.Select(r => r.UserId).ToHashSet();
        foreach (var u in Users)
        {
            if (!seen.Contains(u.Id) && (onlyUser is null or 0 || onlyUser == u.Id))
                combined.Add(new PlRow(u.Id, u.Label, 0, 0, 0));
        }
        // With Sample and onlyUser null this gives DEMOUSER11 22370.50, ADMIN 0, DEMOCLIENT 0,
        // DEMOUSER22 -7650.25, with the zero ties broken by name.
        return combined.OrderByDescending(r => r.Total).ThenBy(r => r.Username, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Demo data for development.</summary>
    public static ProfitLossData Sample() => new()
    {
        Users =
        {
            new UserOption(1, "ADMIN"),
            new UserOption(2, "DEMOCLIENT"),
            new UserOption(3, "DEMOUSER11"),
            new UserOption(4, "DEMOUSER22"),
        },
        Rows =
        {
            new PlRow(3, "DEMOUSER11", 18250.50, 4120.00, 22370.50),
            new PlRow(4, "DEMOUSER22", -6400.00, -1250.25, -7650.25),
        },
    };

    private static string Str(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var p)) return "";
        return p.ValueKind switch
        {
            JsonValueKind.String => p.GetString() ?? "",
            JsonValueKind.Number => p.ToString(),
            _ => "",
        };
    }

    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var p)) return 0;
        return p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d) ? d : 0;
    }
}
