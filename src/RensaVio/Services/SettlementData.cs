/*
 * Turns a settlement JSON response into a pair of SettleSide tables, one read from the "profit"
 * property and one from "loss". Parse calls Side once per name. Side fills the per-user rows from
 * "rows" and the side totals from "totals", using Str and Num. Those helpers return an empty
 * string or zero for any missing or mistyped value rather than throwing. Sample builds the same
 * shape without any JSON.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>One user's row in the P&amp;L panel: profit/loss, brokerage, and their net.</summary>
public sealed class SettleRow
{
    public string Username { get; init; } = "";
    public double Pl { get; init; }
    public double Brk { get; init; }
    /// <summary>
    /// Total is taken as given from "total"; nothing here checks that it equals Pl plus Brk.
    /// </summary>
    public double Total { get; init; }
}

/// <summary>One side (profit or loss) of the Profit/Loss panel: its rows and totals.</summary>
public sealed class SettleSide
{
    public List<SettleRow> Rows { get; } = new();
    public double Pl { get; set; }
    public double Brk { get; set; }
    public double Total { get; set; }
}

/// <summary>
/// Parses the settlement response into the Profit/Loss panel tables.
/// The two columns are profit and loss.
/// </summary>
public static class SettlementData
{
    public static (SettleSide Profit, SettleSide Loss) Parse(JsonElement root) =>
        (Side(root, "profit"), Side(root, "loss"));

    public static (SettleSide Profit, SettleSide Loss) Sample()
    {
        // In the sample figures Total is Pl plus Brk (4200 + -80 = 4120), and each side's totals
        // match its single row.
        var profit = new SettleSide { Pl = 4200, Brk = -80, Total = 4120 };
        profit.Rows.Add(new SettleRow { Username = "DEMOCLIENT", Pl = 4200, Brk = -80, Total = 4120 });
        var loss = new SettleSide { Pl = -1500, Brk = -40, Total = -1540 };
        loss.Rows.Add(new SettleRow { Username = "DEMOMASTER1", Pl = -1500, Brk = -40, Total = -1540 });
        return (profit, loss);
    }

    private static SettleSide Side(JsonElement root, string name)
    {
        var side = new SettleSide();
        // A missing side, or one that is not an object, yields an empty side with zero totals, so
        // Parse still returns both halves.
        if (!root.TryGetProperty(name, out var s) || s.ValueKind != JsonValueKind.Object) return side;

        // Every array element becomes a row, even a non-object one, which then gets "" and 0s.
        // Usernames are upper-cased with the invariant culture.
        if (s.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (var r in rows.EnumerateArray())
                side.Rows.Add(new SettleRow
                {
                    Username = Str(r, "username").ToUpperInvariant(),
                    Pl = Num(r, "pl"),
                    Brk = Num(r, "brk"),
                    Total = Num(r, "total"),
                });
        // Side totals come only from the "totals" object and are never summed from the rows, so
        // without it they stay zero even when rows exist.
        if (s.TryGetProperty("totals", out var t) && t.ValueKind == JsonValueKind.Object)
        {
            side.Pl = Num(t, "pl");
            side.Brk = Num(t, "brk");
            side.Total = Num(t, "total");
        }
        return side;
    }

    /// <summary>
    /// Only JSON strings count here; a numeric username yields "".
    /// </summary>
    private static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        // String values parse with the invariant culture and Float style, so "-1.5e3" reads the
        // same on any machine; booleans, null or unparsable text give 0.
        return v.ValueKind == JsonValueKind.String &&
               double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 0;
    }
}
