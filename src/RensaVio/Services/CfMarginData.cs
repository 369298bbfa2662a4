/*
 * Turns a JSON payload into a list of user rows and a list of selectable parent users, with a
 * fixed sample as an alternative. Parse reads the optional "rows" and "masters" arrays. A missing
 * or non-array member leaves the matching list empty. Every field is read through Str and Num,
 * which fall back to "" or 0 instead of throwing, so a malformed row still produces an entry.
 */
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>
/// Parsed Client_Margin page — the user table (rows) and the parent-user chooser.
/// </summary>
public sealed record CfUser(
    long UserId,
    string Username,
    string Name,
    string ParentUser,
    double MarginPct,
    string[] Exchanges,
    double Balance,
    string Status);

public sealed class CfMarginData
{
    public List<CfUser> Rows { get; } = [];
    public List<UserOption> Masters { get; } = [];

    public static CfMarginData Parse(JsonElement root)
    {
        var d = new CfMarginData();
        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (var r in rows.EnumerateArray())
            {
                // Entries in "exchanges" that are not strings are skipped rather than converted,
                // so the result can be shorter than the JSON array.
                var ex = new List<string>();
                if (r.TryGetProperty("exchanges", out var exa) && exa.ValueKind == JsonValueKind.Array)
                    foreach (var e in exa.EnumerateArray())
                        if (e.ValueKind == JsonValueKind.String) ex.Add(e.GetString() ?? "");
                // A missing or non-integer user_id becomes 0. Usernames and parent names are
                // upper-cased, the same way master labels are below.
                d.Rows.Add(new CfUser(
                    r.TryGetProperty("user_id", out var id) && id.TryGetInt64(out var l) ? l : 0L,
                    Str(r, "username").ToUpperInvariant(),
                    Str(r, "name"),
                    Str(r, "parent_user").ToUpperInvariant(),
                    Num(r, "margin_pct"),
                    ex.ToArray(),
                    Num(r, "balance"),
                    Str(r, "status")));
            }
        // A master without an integer id is dropped entirely, whereas a row with bad fields is
        // kept with defaults.
        if (root.TryGetProperty("masters", out var masters) && masters.ValueKind == JsonValueKind.Array)
            foreach (var m in masters.EnumerateArray())
                if (m.TryGetProperty("id", out var mid) && mid.TryGetInt64(out var ml))
                    d.Masters.Add(new UserOption(ml, Str(m, "label").ToUpperInvariant()));
        return d;
    }

    /// <summary>Static sample data.</summary>
    public static CfMarginData Sample()
    {
        var d = new CfMarginData();
        d.Masters.Add(new UserOption(1, "DEMOMASTER"));
        d.Masters.Add(new UserOption(2, "DEMOAGENT"));
        d.Rows.Add(new CfUser(10, "DEMOCLIENT", "Demo Client", "DEMOMASTER", 100,
            ["NSE", "MCX", "NCDEX"], 500000, "active"));
        return d;
    }

    // Tolerant member access — JsonElement.GetProperty throws if missing/wrong type.
    private static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
             : v.ValueKind == JsonValueKind.Number ? v.ToString() : "")
            : "";

    /// <summary>
    /// Only JSON numbers count here, so a numeric string such as "12.5" yields 0. Str, by contrast,
    /// accepts numbers and returns their text.
    /// </summary>
    private static double Num(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : 0;
}
