using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>One OHLCV bar.</summary>
public sealed record Candle(DateTime Time, double Open, double High, double Low, double Close, double Volume);

/// <summary>
/// Intraday History data. Symbols come from the market catalogue (<c>api/market/live?category=EX&amp;slim=1</c>,
/// its <c>data[].symbol</c>); candles from <c>api/market/chart/{SYMBOL}?exchange=EX&amp;interval=I</c> as
/// <c>{"candles": [{"time": "yyyy-MM-dd HH:mm:ss", "open", "high", "low", "close", "volume"}]}</c>.
/// </summary>
public static class CandleData
{
    /// <summary>(label, interval sent to the server, minutes per candle; a day is 1440).</summary>
    public static readonly (string Label, string Interval, int Minutes)[] Periods =
    [
        ("1 Minute", "minute", 1), ("5 Minute", "5minute", 5), ("15 Minute", "15minute", 15),
        ("30 Minute", "30minute", 30), ("60 Minute", "60minute", 60), ("Day", "day", 1440),
    ];

    /// <summary>The catalogue's distinct symbols, sorted.</summary>
    public static List<string> ParseSymbols(JsonElement root)
    {
        // The sorted set both removes duplicates and sorts, ignoring case. Symbols are upper-cased
        // before they are added.
        var symbols = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            foreach (var row in data.EnumerateArray())
                if (row.TryGetProperty("symbol", out var s) && s.GetString() is { Length: > 0 } symbol)
                    symbols.Add(symbol.ToUpperInvariant());
        return symbols.ToList();
    }

    /// <summary>The chart's candles, ascending by time; rows without a readable time are skipped.</summary>
    public static List<Candle> Parse(JsonElement root)
    {
        var list = new List<Candle>();
        if (!root.TryGetProperty("candles", out var rows) || rows.ValueKind != JsonValueKind.Array) return list;
        foreach (var c in rows.EnumerateArray())
        {
            // Times are parsed in invariant culture with no time-zone conversion; rows whose time
            // does not parse are skipped.
            if (!DateTime.TryParse(Str(c, "time"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) continue;
            list.Add(new Candle(time, Num(c, "open"), Num(c, "high"), Num(c, "low"), Num(c, "close"), Num(c, "volume")));
        }
        // OrderBy is stable, so candles with equal times keep the server's order.
        return list.OrderBy(c => c.Time).ToList();
    }

    /// <summary>Preview candles: a steady walk through one trading day.</summary>
    public static List<Candle> Sample(DateTime day, int minutes)
    {
        var list = new List<Candle>();
        // The seed depends only on day and interval, so the same pair always gives the same
        // candles; day 10 at 5 minutes gives seed 315.
        var random = new Random(day.DayOfYear * 31 + minutes);
        double price = 128500;
        // Runs from 09:00 up to but not including 15:30, which gives 26 candles at 15 minutes.
        for (var t = day.Date.AddHours(9); t < day.Date.AddHours(15.5); t = t.AddMinutes(minutes))
        {
            // The move per candle is at most ±30·√minutes, so longer candles move further: ±30 at
            // 1 minute, about ±116 at 15 minutes.
            double open = price, close = Math.Round(open + (random.NextDouble() - 0.5) * 60 * Math.Sqrt(minutes), 2);
            double high = Math.Max(open, close) + Math.Round(random.NextDouble() * 20, 2);
            double low = Math.Min(open, close) - Math.Round(random.NextDouble() * 20, 2);
            // Volume is 10 to 499, multiplied by the minutes per candle.
            list.Add(new Candle(t, open, high, low, close, random.Next(10, 500) * minutes));
            price = close;
        }
        return list;
    }

    private static string Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static double Num(JsonElement obj, string name)
    {
        // A missing property gives 0. Numeric strings are parsed in invariant culture, and any
        // other value gives 0.
        if (!obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String
               && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 0;
    }
}
