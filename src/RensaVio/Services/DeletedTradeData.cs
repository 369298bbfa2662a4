/*
 * Converts a deleted-trades JSON payload into display rows, or supplies two fixed preview rows.
 * Parse walks the trades array once and normalises each entry: missing text becomes empty, missing
 * numbers become 0, the trade type is upper-cased, and timestamps are chosen or reformatted with
 * fallbacks.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>
/// Deal is nullable so a missing P/L stays distinct from a real 0; all times are kept as
/// preformatted display strings.
/// </summary>
public sealed record DeletedTradeRow(string Username, string Symbol, string Exchange, string Type, double Quantity,
    double Price, double Brokerage, double? Deal, string Status, string OrderTime, string ExecutionTime,
    string DeletedBy, string DeletedOn, long UserId);

public sealed class DeletedTradeData
{
    public List<DeletedTradeRow> Rows { get; } = new();

    public static DeletedTradeData Parse(JsonElement root)
    {
        var d = new DeletedTradeData();
        // Without a trades array Rows stays empty; each entry must be an object, because
        // realized_pl and user_id are read with TryGetProperty directly.
        if (root.TryGetProperty("trades", out var trades) && trades.ValueKind == JsonValueKind.Array)
            foreach (var t in trades.EnumerateArray())
            {
                // Only a JSON number counts here, unlike Num, so a P/L sent as a string becomes
                // null.
                double? pl = t.TryGetProperty("realized_pl", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var dv) ? dv : null;
                // Execution time falls back to the creation time when the close time is missing or
                // blank.
                var closed = Str(t, "trade_closed_at");
                if (string.IsNullOrWhiteSpace(closed)) closed = Str(t, "trade_created_at");
                // A parsable raw timestamp is re-rendered as day/month/year on a 12-hour clock, so
                // 16:12:10 shows as 04:12:10 PM; otherwise the preformatted deleted_at text is
                // used.
                var deleted = DateTime.TryParse(Str(t, "deleted_at_raw"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var deletedAt)
                    ? deletedAt.ToString("dd/MM/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture) : Str(t, "deleted_at");
                // user_id is accepted only as a JSON number that fits a long; any other value
                // gives 0.
                d.Rows.Add(new DeletedTradeRow(Str(t, "username"), Str(t, "symbol"), Str(t, "exchange"), Str(t, "trade_type").ToUpperInvariant(),
                    Num(t, "qty"), Num(t, "price"), Num(t, "brokerage"), pl, Str(t, "status"), Str(t, "trade_created_at"), closed, Str(t, "deleted_by_label"), deleted,
                    t.TryGetProperty("user_id", out var uid) && uid.ValueKind == JsonValueKind.Number && uid.TryGetInt64(out var raw) ? raw : 0));
            }
        return d;
    }

    /// <summary>Representative rows for the built-in preview.</summary>
    public static DeletedTradeData Sample() => new()
    {
        Rows =
        {
            new DeletedTradeRow("RAHUL11", "GOLD25DECFUT", "MCX", "BUY", 1, 128920.0, 40.0, 1200.0, "CLOSED", "10 Oct 11:21:08 AM", "10 Oct 11:21:08 AM", "ADMIN", "10/10/2026 04:12:10 PM", 3),
            new DeletedTradeRow("PRIYA22", "NIFTY25OCT24500CE", "NSE", "SELL", 50, 211.8, 20.0, -2450.5, "OPEN", "10 Oct 10:02:41 AM", "10 Oct 10:02:41 AM", "DEMOMASTER", "10/10/2026 05:40:55 PM", 4),
        },
    };

    /// <summary>
    /// Str returns raw number text or an empty string, and Num accepts numbers or invariant numeric
    /// strings and returns 0 for anything else.
    /// </summary>
    private static string Str(JsonElement obj, string name) => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
        ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.ToString() : "" : "";
    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var e) ? e : 0;
    }
}
