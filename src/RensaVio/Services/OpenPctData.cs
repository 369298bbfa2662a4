/*
 * Builds the open-position percentage table from a JSON payload. Raw position rows are summed per
 * exchange, symbol and expiry, and each group becomes one display row. Each row carries quantity
 * shares of the page totals, quantity-weighted average prices, and P/L as a percentage of margin.
 * Parse also collects a user list sorted by label and a warming flag. OpenPctRow.Cells yields one
 * text cell per entry of Columns in the same order, so the two must change together.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

public sealed class OpenPctRow
{
    public string Exchange { get; init; } = "";
    public string Symbol { get; init; } = "";       // "SYMBOL EXPIRY"
    public double Own { get; init; }
    public double BuyQty { get; init; }
    public double BuyPct { get; init; }
    public double BuyAvg { get; init; }
    public double SellQty { get; init; }
    public double SellPct { get; init; }
    public double SellAvg { get; init; }
    public double NetQty { get; init; }
    public double NetPct { get; init; }
    public double Pl { get; init; }
    public double PlPct { get; init; }

    /// <summary>
    /// The first cell is the literal "View". An average price cell is left blank when its quantity
    /// is zero or below, rather than showing 0.00.
    /// </summary>
    public string[] Cells() => new[]
    {
        "View", N(Own), Exchange, Symbol,
        N(BuyQty), N(BuyPct), BuyQty > 0 ? N(BuyAvg) : "",
        N(SellQty), N(SellPct), SellQty > 0 ? N(SellAvg) : "",
        N(NetQty), N(NetPct), N(Pl), N(PlPct)
    };

    /// <summary>
    /// Formats with two decimals, invariant culture and no grouping, so 1234.5 becomes "1234.50".
    /// </summary>
    static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}

public sealed class OpenPctData
{
    public List<OpenPctRow> Rows { get; } = new();
    public List<UserOption> Users { get; } = new();
    public bool Warming { get; private set; }
    public double TotalPl { get; private set; }   // sum of P/L over all rows

    /// <summary>
    /// There is one entry per cell of OpenPctRow.Cells, in the same order, 14 each.
    /// </summary>
    public static readonly (string Name, float Weight, int RightAlign)[] Columns =
    {
        ("View",             6f,  52),
        ("Own",              7f,  64),
        ("Exchange",         8f,  78),
        ("Symbol",           12f, 110),
        ("Total Buy Qty",    10f, 100),
        ("%Buy Qty",         8f,  78),
        ("Buy Avg Price",    10f, 100),
        ("Total Sell Qty",   10f, 104),
        ("% Sell Qty",       8f,  80),
        ("Sell Avg Price",   10f, 104),
        ("Net Qty",          8f,  72),
        ("% Net Qty",        8f,  80),
        ("Profit_Loss",      10f, 96),
        ("% Profit_Loss",    10f, 100),
    };

    public static OpenPctData Parse(JsonElement root, long ownUserId)
    {
        // Only a JSON true literal sets Warming; a string "true" or a missing property leaves it
        // false.
        var d = new OpenPctData
        {
            Warming = root.TryGetProperty("warming", out var w) && w.ValueKind == JsonValueKind.True
        };
        if (root.TryGetProperty("users", out var users) && users.ValueKind == JsonValueKind.Array)
        {
            foreach (var u in users.EnumerateArray())
            {
                // Users without an integer id are skipped.
                if (u.TryGetProperty("id", out var id) && id.TryGetInt64(out var uid))
                    d.Users.Add(new UserOption(uid, Str(u, "label").ToUpperInvariant()));
            }
            // Labels are already upper-cased, and the sort ignores case anyway.
            d.Users.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        }

        // Raw rows aggregate by exchange+symbol+expiry; %Buy = rowBuyQty / SUM(buyQty) over the
        // page, %Net = |net| / SUM(|net|) over the page, P/L % = rowPL / SUM(margin_used) of the row.
        var agg = new Dictionary<string, Bag>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in rows.EnumerateArray())
            {
                var ex = Str(r, "exchange").ToUpperInvariant();
                var sym = Str(r, "symbol").ToUpperInvariant();
                var exp = Str(r, "expiry_label");
                // The dictionary ignores case, so rows whose expiry labels differ only in letter
                // case fall into one group.
                var key = ex + "|" + sym + "|" + exp;
                if (!agg.TryGetValue(key, out var b))
                {
                    // Exchange and display symbol come from the first row seen for a key. The
                    // expiry is appended after a space only when present.
                    b = new Bag { Exchange = ex, Symbol = exp.Length > 0 ? sym + " " + exp : sym };
                    agg[key] = b;
                }
                var bq = Num(r, "buy_qty"); var sq = Num(r, "sell_qty");
                b.BuyQty += bq; b.SellQty += sq;
                // These quantity-times-price sums make the averages below quantity-weighted: buys
                // of 10 at 100 and 30 at 120 give (1000 + 3600) / 40 = 115.
                b.BuyValue += bq * Num(r, "buy_atp"); b.SellValue += sq * Num(r, "sell_atp");
                b.Pl += Num(r, "pl"); b.Margin += Num(r, "margin_used");
                // Own sums the net quantity only from rows of the given user. An ownUserId of 0 or
                // less leaves Own at 0 in every group, and a missing user_id reads as 0.
                var uid = r.TryGetProperty("user_id", out var u2) && u2.TryGetInt64(out var x) ? x : 0;
                if (ownUserId > 0 && uid == ownUserId) b.Own += bq - sq;
            }
        }

        double totalBuy = 0, totalSell = 0, totalNet = 0, totalPl = 0;
        // The net total sums absolute nets, so long and short groups both count: nets of +30 and
        // -10 give a total of 40, hence 75% and 25%.
        foreach (var b in agg.Values) { totalBuy += b.BuyQty; totalSell += b.SellQty; totalNet += Math.Abs(b.BuyQty - b.SellQty); totalPl += b.Pl; }
        // Rows come out ordered by exchange, then by display symbol.
        foreach (var b in agg.Values.OrderBy(b => b.Exchange).ThenBy(b => b.Symbol))
        {
            var net = b.BuyQty - b.SellQty;
            // Each percentage and average is 0 when its denominator is not positive, so an empty
            // page or a group without margin never divides by zero. For example, P/L 500 on margin
            // 10000 gives 5.
            d.Rows.Add(new OpenPctRow
            {
                Exchange = b.Exchange, Symbol = b.Symbol, Own = b.Own,
                BuyQty = b.BuyQty, BuyPct = totalBuy > 0 ? b.BuyQty / totalBuy * 100 : 0,
                BuyAvg = b.BuyQty > 0 ? b.BuyValue / b.BuyQty : 0,
                SellQty = b.SellQty, SellPct = totalSell > 0 ? b.SellQty / totalSell * 100 : 0,
                SellAvg = b.SellQty > 0 ? b.SellValue / b.SellQty : 0,
                NetQty = net, NetPct = totalNet > 0 ? Math.Abs(net) / totalNet * 100 : 0,
                Pl = b.Pl, PlPct = b.Margin > 0 ? b.Pl / b.Margin * 100 : 0
            });
        }
        // TotalPl covers every group, so it equals the sum of the rows' P/L values.
        d.TotalPl = totalPl;
        return d;
    }

    static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => ""
        } : "";

    static double Num(JsonElement obj, string name)
    {
        // Accepts JSON numbers or invariant-culture numeric strings; anything else reads as 0.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var p) ? p : 0;
    }

    /// <summary>
    /// Holds the mutable running totals for one group while Parse walks the raw rows.
    /// </summary>
    sealed class Bag
    {
        public string Exchange = "", Symbol = "";
        public double BuyQty, SellQty, BuyValue, SellValue, Pl, Margin, Own;
    }
}
