/*
 * Turns the "trades" array of a JSON payload into a flat list of TradeRow records. Each field is
 * read from one or more candidate keys and falls back to a default when a key is missing or has
 * the wrong JSON type. Times are tried first as 24-hour "yyyy-MM-dd HH:mm:ss" strings and then as
 * 12-hour "dd-MM-yyyy hh:mm tt" strings. The close time falls back to the open time. Str, Num,
 * Long and Wall return "", 0 or null instead of throwing, so a missing or mistyped field in a
 * trade object leaves a default behind. Duration formats the gap between two times, and Sample
 * builds fixed rows placed relative to the current clock.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

public sealed class TradeData
{
    public List<TradeRow> Rows { get; } = [];

    public static TradeData Parse(JsonElement root)
    {
        var data = new TradeData();
        // A missing or non-array "trades" gives an empty TradeData, never null, so callers can
        // always enumerate Rows.
        if (!root.TryGetProperty("trades", out var items) || items.ValueKind != JsonValueKind.Array)
            return data;

        foreach (var t in items.EnumerateArray())
        {
            // The display name is the upper-cased symbol plus the expiry label when there is one,
            // e.g. "gold" and "Dec 2026" give "GOLD Dec 2026". The bare symbol is kept apart as
            // the underlying.
            var symbol = Str(t, "symbol").ToUpperInvariant();
            var expiry = Str(t, "expiry_label");
            var display = symbol + (expiry.Length > 0 ? " " + expiry : "");
            var underlying = symbol;
            var device = Str(t, "device_id");
            if (device.Length == 0) device = Str(t, "device");
            // The open time comes from created_raw in 24-hour form, else from order_time in
            // 12-hour AM/PM form.
            var opened = Wall(Str(t, "created_raw"));
            if (opened == null && DateTime.TryParseExact(Str(t, "order_time"), "dd-MM-yyyy hh:mm tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ot))
                opened = ot;
            // The close time is taken from the first source that parses: filled_raw, filled_at,
            // success_time, execution_time, and finally the open time, so it is null only when the
            // open time is null too.
            var closed = Wall(Str(t, "filled_raw")) ?? Wall(Str(t, "filled_at"));
            if (closed == null && DateTime.TryParseExact(Str(t, "success_time"), "dd-MM-yyyy hh:mm tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out var st))
                closed = st;
            if (closed == null && DateTime.TryParseExact(Str(t, "execution_time"), "dd-MM-yyyy hh:mm tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out var et))
                closed = et;
            closed ??= opened;

            double? deal = null;
            // Deals are accepted only as a JSON number, unlike Num, so a numeric string here
            // leaves the deal null rather than parsing it.
            if (t.TryGetProperty("deals", out var deals) && deals.ValueKind == JsonValueKind.Number && deals.TryGetDouble(out var d))
                deal = d;

            // A device of "—" is stored as empty. Status defaults to "Executed" and order type to
            // "Market" when blank. position_opened_raw is read only in the 24-hour form.
            data.Rows.Add(new TradeRow(
                Long(t, "id"), Long(t, "user_id"),
                Str(t, "username").ToUpperInvariant(),
                display, underlying,
                Str(t, "exchange").ToUpperInvariant(),
                Str(t, "trade_type").ToUpperInvariant(),
                Num(t, "qty"), Num(t, "price"), Num(t, "brk"), deal,
                opened, Wall(Str(t, "position_opened_raw")), closed,
                Str(t, "ip_address"),
                device == "—" ? "" : device,
                Num(t, "reference_price"),
                Str(t, "method"),
                Str(t, "status_label") is { Length: > 0 } s ? s : "Executed",
                Str(t, "order_type") is { Length: > 0 } orderType ? orderType : "Market"));
        }
        return data;
    }

    public static string Duration(DateTime? from, DateTime? to)
    {
        // "—" is returned when either time is missing or the end is before the start.
        if (from == null || to == null || to < from) return "—";
        var span = to.Value - from.Value;
        // Spans under one second give "0s". Fractions of a second are dropped, so 1.9 s gives
        // "1s".
        if (span.TotalSeconds < 1) return "0s";
        // Zero-valued parts are skipped, and seconds appear only when nonzero or when nothing else
        // was added. For example, 1 day and 5 minutes gives "1d 5m", and exactly one hour gives
        // "1h".
        var parts = new List<string>();
        if (span.Days > 0) parts.Add($"{span.Days}d");
        if (span.Hours > 0) parts.Add($"{span.Hours}h");
        if (span.Minutes > 0) parts.Add($"{span.Minutes}m");
        if (span.Seconds > 0 || parts.Count == 0) parts.Add($"{span.Seconds}s");
        return string.Join(" ", parts);
    }

    /// <summary>Built-in sample rows (OPEN/CLOSED/UPDATED-style BUY/SELL fleet book).</summary>
    public static TradeData Sample()
    {
        var d = new TradeData();
        // Times are offsets from the current local clock, so each call yields different
        // timestamps.
        var n = DateTime.Now;
        d.Rows.Add(new TradeRow(1, 3, "TRADER11", "GOLD Dec 2026", "GOLD", "MCX", "SELL", 1, 128620, 40, 12000,
            n.AddMinutes(-5), n.AddMinutes(-95), n.AddMinutes(-5),
            "203.0.113.20", "W-DESK-01", 128620, "Self", "Executed", "Market"));
        d.Rows.Add(new TradeRow(2, 3, "TRADER11", "GOLD Dec 2026", "GOLD", "MCX", "BUY", 1, 128500, 40, null,
            n.AddMinutes(-95), n.AddMinutes(-95), n.AddMinutes(-95),
            "203.0.113.20", "W-DESK-01", 128500, "Self", "Executed", "Market"));
        d.Rows.Add(new TradeRow(3, 4, "TRADER22", "NIFTY Oct 2026", "NIFTY", "NSE", "BUY", 50, 24700, 20, -2450.50,
            n.AddMinutes(-20), n.AddHours(-30), n.AddMinutes(-20),
            "203.0.113.7", "Android", 24690, "Admin", "Executed", "Market"));
        return d;
    }

    /// <summary>
    /// Only the exact 24-hour form in invariant culture parses, with no time-zone conversion. Any
    /// other text, including an empty string, gives null.
    /// </summary>
    static DateTime? Wall(string s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Only JSON numbers that fit a 64-bit integer are read. Numeric strings and fractional numbers
    /// give 0.
    /// </summary>
    static long Long(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : 0;

    /// <summary>
    /// Numbers come back as their JSON text. Booleans, null, arrays and objects give "".
    /// </summary>
    static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => ""
        } : "";

    /// <summary>
    /// Accepts JSON numbers and numeric strings in invariant culture and returns 0 otherwise, so a
    /// stored 0 cannot be told apart from a missing value.
    /// </summary>
    static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String &&
               double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d2) ? d2 : 0;
    }
}
