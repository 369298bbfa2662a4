/*
 * Builds the rows of the rejected-orders grid, either from a JSON payload or, for design and
 * testing, from a preview file or three built-in rows. Parse reads the root's rows array field by
 * field through the Str and Num helpers, so missing or mistyped fields become empty strings, zero
 * or null rather than errors.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>One row of the "Rejected Orders" grid.</summary>
public sealed record RejectionRow(
    DateTime? Date,        // "05 Jan 2026 10:30 AM"
    string Message,        // rejection reason
    string Username,       // USER
    string Symbol,
    string Exchange,
    string Type,           // BUY / SELL
    double Quantity,
    double Price,
    long UserId,           // SERIAL
    double? ReferencePrice = null,
    string IpAddress = "",
    string DeviceId = "",
    string TradeBy = "");

public sealed class RejectionData
{
    /// <summary>When set, Sample() parses this file instead of building mock rows.</summary>
    public static string? PreviewFile { get; set; }

    public List<RejectionRow> Rows { get; } = new();

    public static readonly string[] KnownExchanges =
        { "NSE", "MCX", "MINI", "NCDEX", "CALLPUT", "MCX-OPT", "COMEX", "SGX", "CDS", "OTHERS" };

    /// <summary>Parses the rejections payload; tolerant of missing fields.</summary>
    public static RejectionData Parse(JsonElement root)
    {
        var data = new RejectionData();

        // The root must be a JSON object, since TryGetProperty throws otherwise; a missing or
        // non-array rows gives an empty result.
        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in rows.EnumerateArray())
            {
                // Only this exact pattern parses, in the invariant culture; any other date text,
                // such as an ISO timestamp, leaves Date null.
                DateTime? dt = DateTime.TryParseExact(
                    Str(r, "created_at"), "dd MMM yyyy hh:mm tt",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

                // user_id and reference_price must be JSON numbers, so a quoted id gives 0 and a
                // quoted price null. qty and price also accept numeric strings through Num.
                data.Rows.Add(new RejectionRow(
                    dt,
                    Str(r, "reason"),
                    Str(r, "username"),
                    Str(r, "symbol"),
                    Str(r, "exchange"),
                    Str(r, "trade_type"),
                    Num(r, "qty"),
                    Num(r, "price"),
                    r.TryGetProperty("user_id", out var uid) && uid.ValueKind == JsonValueKind.Number && uid.TryGetInt64(out var i) ? i : 0,
                    r.TryGetProperty("reference_price", out var rp) && rp.ValueKind == JsonValueKind.Number && rp.TryGetDouble(out var refPrice) ? refPrice : null,
                    Str(r, "ip_address"),
                    Str(r, "device_id"),
                    Str(r, "trade_by")));
            }
        }
        return data;
    }

    /// <summary>Mock rows for design/testing, or the preview file when one is set.</summary>
    public static RejectionData Sample()
    {
        // The file is read and parsed on every call; a missing file or invalid JSON throws instead
        // of falling back to mock rows.
        if (PreviewFile != null)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(PreviewFile));
            return Parse(doc.RootElement);
        }

        var data = new RejectionData();
        var now = DateTime.Now;

        // (reason, username, symbol, exchange, side, qty, price)
        var rows = new[]
        {
            ("Insufficient margin to place this order", "Demo User A", "NIFTY25OCT24500CE", "NSE",  "BUY",  50d,     211.8d),
            ("Trading is closed for this script",       "Demo User B", "GOLD25DECFUT",     "MCX", "SELL", 1d,      128920d),
            ("Quantity exceeds the allowed limit",      "Demo User C", "CRUDEOIL25OCTFUT",  "MCX", "BUY",  40d,     5944d),
        };

        for (int i = 0; i < rows.Length; i++)
        {
            var (reason, user, sym, ex, side, qty, price) = rows[i];
            // Row i is dated 25*(i+1) minutes before now (25, 50, 75), gets UserId i+1 and a
            // reference price 0.4% above price, so 211.8 gives about 212.65; the username also
            // fills TradeBy.
            data.Rows.Add(new RejectionRow(
                now.AddMinutes(-25 * (i + 1)), reason, user, sym, ex, side,
                qty, price, i + 1, price * 1.004, $"203.0.113.{20 + i}", $"W-DESK-0{i + 1}", user));
        }
        return data;
    }

    // ---- JSON helpers ----
    private static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.ToString(),
                _ => "",
            }
            : "";

    /// <summary>
    /// Like Str, reads a field without throwing: numbers and invariant-culture numeric strings
    /// parse, and anything else, including a missing field, yields 0.
    /// </summary>
    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String
               && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p)
            ? p
            : 0;
    }
}
