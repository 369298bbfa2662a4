/*
 * Reads a trade account response into a user picker list and per-user ledger rows. Each row then
 * derives balance, equity, free margin and level from its fields. Parse handles "users" and "rows"
 * independently, so either may be absent and the other still fills. Parse never sets Margin, so
 * Free equals Equity and Level stays 0 until a caller assigns it.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>
/// One user's Trade Account ledger. Level is Equity / Margin × 100.
/// </summary>
public sealed class TradeAccountRow
{
    public long UserId { get; init; }
    public string Username { get; init; } = "";
    public string Parent { get; init; } = "";
    public double Pl { get; init; }
    public double Brk { get; init; }
    public double M2m { get; init; }
    public double Net { get; init; }
    // Credit comes from coin_balance; Balance adds the realized P&L.
    // Level is computed, not server-provided.
    public double Credit { get; init; }
    public double Realized { get; init; }
    /// <summary>
    /// Sample row: 50000 credit + 4120 realized = 54120.
    /// </summary>
    public double Balance => Credit + Realized;
    public double Margin { get; set; }
    /// <summary>
    /// Adds the open mark-to-market: 54120 + 1500 = 55620.
    /// </summary>
    public double Equity => Balance + M2m;
    /// <summary>
    /// Sample: 55620 - 18000 = 37620.
    /// </summary>
    public double Free => Equity - Margin;
    /// <summary>
    /// A margin of 0.005 or less, including the zero left by Parse, gives 0 instead of dividing.
    /// Sample: 55620 / 18000 × 100 ≈ 309.
    /// </summary>
    public double Level => Margin > 0.005 ? Equity / Margin * 100 : 0;
}

/// <summary>
/// Parses the trade account response into the user picker and the per-user P&amp;L rows.
/// </summary>
public static class TradeAccountData
{
    public static (List<TradeAccountRow> rows, List<UserOption> users) Parse(JsonElement root)
    {
        var rows = new List<TradeAccountRow>();
        var users = new List<UserOption>();

        if (root.TryGetProperty("users", out var u) && u.ValueKind == JsonValueKind.Array)
        {
            // Entries without an integer "id" are skipped, and duplicate ids are kept.
            foreach (var x in u.EnumerateArray())
                if (x.TryGetProperty("id", out var v) && v.TryGetInt64(out var id))
                    users.Add(new UserOption(id, Str(x, "label").ToUpperInvariant()));
            // Labels are already upper-cased, so the case-insensitive ordinal sort orders by
            // character code.
            users.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        }

        // A row without an integer "user_id" gets UserId 0. Net comes from "netpl" and is not
        // computed from Pl, Brk and M2m.
        if (root.TryGetProperty("rows", out var r) && r.ValueKind == JsonValueKind.Array)
            foreach (var x in r.EnumerateArray())
                rows.Add(new TradeAccountRow
                {
                    UserId = x.TryGetProperty("user_id", out var xid) && xid.TryGetInt64(out var v) ? v : 0,
                    Username = Str(x, "username").ToUpperInvariant(),
                    Parent = Str(x, "parent_user").ToUpperInvariant(),
                    Pl = Num(x, "pl"),
                    Brk = Num(x, "brk"),
                    M2m = Num(x, "mtm_pl"),
                    Net = Num(x, "netpl"),
                    Credit = Num(x, "coin_balance"),
                    Realized = Num(x, "realized_pl"),
                });

        return (rows, users);
    }

    public static List<TradeAccountRow> Sample() => new()
    {
        new TradeAccountRow { UserId = 2, Username = "DEMOCLIENT", Parent = "DEMOMASTER", Pl = 4200, Brk = 80, M2m = 1500, Net = 5620, Credit = 50000, Realized = 4120, Margin = 18000 },
    };

    /// <summary>
    /// Unlike the settlement parser, numbers are accepted and rendered with their JSON text, so an
    /// id-like 42 becomes "42".
    /// </summary>
    private static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => "",
        } : "";

    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        // Numeric strings parse culture-independently; any other kind, or unparsable text, gives
        // 0.
        return v.ValueKind == JsonValueKind.String &&
               double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 0;
    }
}
