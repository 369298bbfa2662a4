/*
 * Turns a JSON market-watch payload into quote rows, and also offers a fixed sample list of the
 * same shape. Parse walks the "data" array and reads each field through the Str, Num and Long
 * readers, which never throw and fall back to empty text or zero. FirstNum and FirstStr try
 * several alias field names in order. ExpiryText and TimeText turn expiry and trade/update times
 * into day-month-year text, or return the trimmed input when no layout matches.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

public sealed record WatchRow(
    long Id, string Exchange, string Symbol, string Expiry,
    double BuyQty, double Bid, double Ask, double SellQty, double Ltp,
    double Change, double Open, double High, double Low, double Close,
    string Ltt, string Lut)
{
    /// <summary>
    /// This sits outside the positional parameters, so it is set with an object initializer and
    /// stays empty when neither key field is present.
    /// </summary>
    public string InstrumentKey { get; init; } = "";
}

public sealed class MarketWatchData
{
    /// <summary>
    /// Parse fills this in the order of the input array, and Sample fills it in call order.
    /// </summary>
    public List<WatchRow> Rows { get; } = new();

    public static MarketWatchData Parse(JsonElement root)
    {
        var d = new MarketWatchData();
        // A missing or non-array "data" property gives an instance with no rows rather than an
        // error.
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
        {
            foreach (var o in data.EnumerateArray())
            {
                var ex = Str(o, "category");
                // An empty, missing or non-text "category" falls back to "exchange".
                if (ex.Length == 0) ex = Str(o, "exchange");
                d.Rows.Add(new WatchRow(
                    Long(o, "id"),
                    ex.ToUpperInvariant(), Str(o, "symbol").ToUpperInvariant(), ExpiryText(Str(o, "expiry")),
                    FirstNum(o, "bid_qty", "buy_qty", "bid_quantity"),
                    FirstNum(o, "bid_price", "bid", "buy_price"),
                    FirstNum(o, "ask_price", "ask", "sell_price"),
                    FirstNum(o, "ask_qty", "sell_qty", "ask_quantity"),
                    FirstNum(o, "current_price", "ltp", "last_price", "last_traded_price"),
                    Num(o, "change"), Num(o, "open_price"), Num(o, "high_price"),
                    Num(o, "low_price"), Num(o, "close_price"),
                    TimeText(FirstStr(o, "last_trade_time", "ltt", "trade_time")),
                    TimeText(FirstStr(o, "updated_at", "lut", "last_update_time")))
                {
                    // Takes the first non-empty value of the two key fields.
                    InstrumentKey = FirstStr(o, "instrument_key", "contract_key")
                });
            }
        }
        return d;
    }

    /// <summary>
    /// Expiry may arrive as "Dec 4" (MON D) or as a full/ISO date; both are shown as
    /// the full "04-12-2026" date.
    /// </summary>
    public static string ExpiryText(string raw)
    {
        raw = raw.Trim();
        if (raw.Length == 0) return "";
        // A full date in any of the four layouts is reformatted, so year-month-day input comes out
        // as day-month-year with dashes.
        if (DateTime.TryParseExact(raw, new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "dd-MM-yyyy" },
                                   CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso))
            return iso.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        // "Dec 4" / "Dec 04" -> next occurrence of that month/day
        if (DateTime.TryParseExact(raw, new[] { "MMM d", "MMM dd" },
                                   CultureInfo.InvariantCulture, DateTimeStyles.None, out var md))
        {
            var today = DateTime.Today;
            // The year comes from today, not from the parsed text. The day is clamped to that
            // month's length in that year, so the constructor never gets an out-of-range day.
            var d = new DateTime(today.Year, md.Month,
                                 Math.Min(md.Day, DateTime.DaysInMonth(today.Year, md.Month)));
            // A month/day up to 60 days in the past keeps this year, so a recently expired
            // contract stays put, while an older one rolls forward. For example, a month/day 30
            // days ago stays in this year, and one 90 days ago moves to next year.
            if (d < today.AddDays(-60)) d = d.AddYears(1);
            return d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }
        // Text that matches no layout is shown as received, apart from trimming.
        return raw;
    }

    public static MarketWatchData Sample()
    {
        var d = new MarketWatchData();
        // Bid, ask and LTP all take the one price, quantities are zero and times are empty.
        void r(long id, string ex, string sym, string exp, double ltp, double chg,
               double open, double high, double low, double close) =>
            d.Rows.Add(new WatchRow(id, ex, sym, exp,
                0, ltp, ltp, 0, ltp, chg, open, high, low, close, "", ""));
        // MCX (Gold, Silver, SilverM, Crude, NatGas, Aluminium, Copper)
        r(1, "MCX", "GOLD", "04-12-2026", 151503, 1893, 150851, 151700, 150654, 149610);
        r(2, "MCX", "SILVER", "04-12-2026", 225820, 4587, 224096, 226580, 223639, 221233);
        r(3, "MCX", "SILVERM", "30-11-2026", 227946, 4475, 224400, 228444, 224400, 223471);
        r(4, "MCX", "CRUDEOIL", "19-10-2026", 8890, 26, 8757, 8920, 8712, 8864);
        r(5, "MCX", "NATURALGAS", "27-10-2026", 313.7, 7.9, 304.6, 314.9, 302.3, 305.8);
        r(6, "MCX", "ALUMINIUM", "30-10-2026", 335.5, 2.05, 335.75, 338.55, 334.1, 333.45);
        r(7, "MCX", "COPPER", "30-10-2026", 1427.35, 19.9, 1412, 1428.95, 1412, 1407.45);
        // NSE
        r(8, "NSE", "MAXHEALTH", "27-10-2026", 890.35, 18.9, 899.75, 920, 883.8, 871.45);
        r(9, "NSE", "BOSCHLTD", "27-10-2026", 43645, 365, 43270, 43785, 42905, 43280);
        r(10, "NSE", "DMART", "27-10-2026", 3507, -63.1, 3584.9, 3608.8, 3504.4, 3570.1);
        r(11, "NSE", "DRREDDY", "27-10-2026", 1197.1, 20.5, 1180, 1200.2, 1170.4, 1176.6);
        r(12, "NSE", "BANKNIFTY", "27-10-2026", 55524.8, 786, 54950, 55654, 54870, 54738.8);
        r(13, "NSE", "BAJAJFINSV", "27-10-2026", 1740.9, 27.6, 1714.2, 1754, 1714.2, 1713.3);
        return d;
    }

    /// <summary>
    /// Returns the first alias whose value is above zero, so a zero under an earlier name does not
    /// hide a later one: bid_qty 0 with buy_qty 25 gives 25. With no positive value the result is
    /// 0, which is why signed fields such as change are read with Num instead.
    /// </summary>
    static double FirstNum(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            var v = Num(obj, n);
            if (v > 0) return v;
        }
        return 0;
    }

    /// <summary>
    /// Returns the first alias with non-empty text, or an empty string if there is none.
    /// </summary>
    static string FirstStr(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            var v = Str(obj, n);
            if (v.Length > 0) return v;
        }
        return "";
    }

    /// <summary>Watch LTT / LUT arrive as UTC ("2026-06-04 10:29:59"); show in India Standard Time with date.</summary>
    public static string TimeText(string raw)
    {
        raw = (raw ?? "").Trim();
        if (raw.Length == 0) return "";
        // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts
        // text that has an offset, so dt ends up as UTC either way.
        const DateTimeStyles inputStyle = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
        // The exact layouts are tried first, then a general invariant-culture parse with the same
        // styles.
        if (DateTime.TryParseExact(raw,
                new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff",
                        "yyyy-MM-ddTHH:mm:ssK", "dd-MM-yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss" },
                CultureInfo.InvariantCulture, inputStyle, out var dt) ||
            DateTime.TryParse(raw, CultureInfo.InvariantCulture, inputStyle, out dt))
        {
            // If the zone lookup or the conversion throws, the catch keeps dt as parsed, and the
            // text is then printed in UTC.
            try
            {
                var ist = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
                // ConvertTimeFromUtc rejects a Local kind, so the kind is forced to Utc before
                // converting.
                if (dt.Kind != DateTimeKind.Utc) dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                dt = TimeZoneInfo.ConvertTimeFromUtc(dt, ist);
            }
            catch
            {
                /* fall back to the parsed kind unchanged */
            }
            return dt.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }
        return raw;
    }

    /// <summary>
    /// Only integral JSON numbers that fit in a long are read; strings, fractions and missing
    /// fields give 0.
    /// </summary>
    static long Long(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>
    /// A JSON number comes back as its raw text. Null, booleans, objects, arrays and a non-object
    /// element all give an empty string.
    /// </summary>
    static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => ""
        } : "";

    /// <summary>
    /// Accepts JSON numbers, or numeric strings parsed with the invariant culture. Anything else
    /// reads as 0, so a caller cannot tell an absent field from a real zero.
    /// </summary>
    static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var p) ? p : 0;
    }
}
