/*
 * Converts the weekly admin P&L JSON into display rows, one per downstream user. Parse walks the
 * rows array and copies amounts from fixed property names. It derives the admin percentage from a
 * caller-supplied map of each user's configured share, keyed by user id. Each row then renders
 * itself as a fixed-order array of two-decimal strings through Cells.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

// Weekly Admin P&L report. Each row is a downstream user with the admin's
// share of profit and brokerage.
public sealed class WeeklyAdminRow
{
    public string Username { get; init; } = "";
    public string Name { get; init; } = "";
    public string Parent { get; init; } = "";
    /// <summary>Admin %, 100 minus the user's configured share, or null when
    /// no positive share is configured (shown blank).</summary>
    public double? AdminPct { get; init; }
    public double Realised { get; init; }
    public double Mtm { get; init; }
    public double Total { get; init; }
    public double Brk { get; init; }
    public double Net { get; init; }
    public double AdminPl { get; init; }
    public double AdminBrk { get; init; }
    public double AdminNet { get; init; }

    /// <summary>
    /// Always 13 strings in this order; the fifth is always empty and a null AdminPct also renders
    /// empty.
    /// </summary>
    public string[] Cells() => new[]
    {
        Username, Name, Parent, AdminPct is { } p ? N(p) : "", "",
        N(Realised), N(Mtm), N(Total), N(Brk), N(Net),
        N(AdminPl), N(AdminBrk), N(AdminNet),
    };

    /// <summary>
    /// Two decimals with the invariant culture and no grouping: 1234.5 gives "1234.50".
    /// </summary>
    private static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}

public static class WeeklyAdminData
{
    public static List<WeeklyAdminRow> Parse(
        JsonElement root, IReadOnlyDictionary<long, double> shareByUser)
    {
        var list = new List<WeeklyAdminRow>();
        // A missing or non-array rows property yields an empty list rather than an error.
        if (!root.TryGetProperty("rows", out var rows) ||
            rows.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var r in rows.EnumerateArray())
        {
            // A missing or non-integer user_id reads as 0 and is still looked up in the share map.
            long uid = Long(r, "user_id");
            // No positive share configured → no %.
            double? pct = shareByUser.TryGetValue(uid, out var sh) && sh > 0
                ? 100d - sh : null;
            list.Add(new WeeklyAdminRow
            {
                Username = Str(r, "username").ToUpperInvariant(),
                Name = Str(r, "name"),
                Parent = Str(r, "parent").ToUpperInvariant(),
                AdminPct = pct,
                Realised = Num(r, "realized_pl"),
                Mtm = Num(r, "mtm_pl"),
                Total = Num(r, "total_pl"),
                Brk = Num(r, "brk"),
                Net = Num(r, "netpl"),
                AdminPl = Num(r, "admin_profit"),
                AdminBrk = Num(r, "admin_brokerage"),
                AdminNet = Num(r, "total_admin"),
            });
        }
        return list;
    }

    private static string Str(JsonElement obj, string name)
    {
        return obj.ValueKind == JsonValueKind.Object &&
            obj.TryGetProperty(name, out var v) ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.ToString(),
                _ => "",
            } : "";
    }

    /// <summary>
    /// Same rules as in the position parser: numbers or invariant numeric strings, anything else 0.
    /// </summary>
    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object ||
            !obj.TryGetProperty(name, out var v))
            return 0d;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d))
            return d;
        return v.ValueKind == JsonValueKind.String &&
               double.TryParse(v.GetString(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var s) ? s : 0d;
    }

    /// <summary>
    /// Unlike Num, only JSON numbers that fit a long are read; numeric strings give 0.
    /// </summary>
    private static long Long(JsonElement obj, string name)
    {
        return obj.ValueKind == JsonValueKind.Object &&
               obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n : 0L;
    }
}
