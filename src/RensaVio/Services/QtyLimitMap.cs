/*
 * Turns quantity-limit settings from loosely shaped JSON into per-symbol max and breakup limits,
 * and converts a group's limits into the units a ticket shows. Parse, GroupSheet and FromDetail
 * each build a case-insensitive map keyed by upper-cased symbol. Values are read through LimitOf
 * or Num, which accept numbers or invariant-culture numeric strings and otherwise give zero.
 * SettingValue unwraps a stored setting's envelope, and AssignedGroup returns the group id whose
 * sheet GroupSheet reads. Ticket combines a group definition with a saved limit, giving quantities
 * in lots on lot-traded books and in shares on the unit books.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

public static class QtyLimitMap
{
    // exchanges transacted in shares (1 unit) - quantities are not shown in lots
    private static readonly HashSet<string> UnitBooks = new(StringComparer.OrdinalIgnoreCase) { "NSE", "BSE", "OTHERS", "CDS" };

    // JSON object keys that are metadata, never script rows
    private static readonly HashSet<string> Meta = new(StringComparer.OrdinalIgnoreCase) { "list", "groups", "status", "data", "value", "message", "success", "selected", "group", "id", "name", "label" };

    // all the book (exchange) keys the quantity sheet / assigned group maps can carry
    private static readonly HashSet<string> Books = new(StringComparer.OrdinalIgnoreCase) { "NSE", "MCX", "CALLPUT", "NCDEX", "MCX-OPT", "MINI", "OTHERS", "SGX", "COMEX", "BSE", "DGCX", "CDS" };

    /// <summary>
    /// Null counts as empty, which is not a unit book, so a missing exchange is treated as
    /// lot-traded.
    /// </summary>
    public static bool IsLotBook(string exchange) => !UnitBooks.Contains(exchange ?? string.Empty);

    /// <summary>Max and breakup quantities for one ticket, shown in lots on lot-traded books.</summary>
    public static QtyLimit Ticket(string exchange, double lotSize, QtyGroupDef group, QtyLimit? savedLimit)
    {
        // Lot sizes below 1, including zero and negatives, become 1, so later divisions by lot
        // never divide by zero.
        double lot = Math.Max(1, lotSize);
        bool lotBook = IsLotBook(exchange);

        // Reconciles a saved quantity with the ticket's unit: shareDefault is the group default in
        // shares and ticketDefault the same default in ticket units. Zero or negative saved values
        // fall back to ticketDefault.
        double FromSaved(double saved, double shareDefault, double ticketDefault)
        {
            if (saved <= 0) return ticketDefault;

            if (!lotBook)
            {
                // On unit books, a saved value equal to the default's lot count (lot 50, default
                // 500 shares gives 10) is read as stored in lots and replaced by the share default
                // when smaller than it.
                double savedAsLots = lot > 1 && shareDefault > lot ? Math.Round(shareDefault / lot) : 0;
                if (savedAsLots > 0 && saved == savedAsLots && saved < ticketDefault) return ticketDefault;

                return saved;
            }

            // On lot books a saved value equal to the share default is read as shares, so the lot
            // default is used: lot 100 and 5 lots turn a saved 500 into 5.
            if (shareDefault > 0 && saved == shareDefault) return ticketDefault;

            // Other whole multiples of the lot above the lot default are converted from shares to
            // lots: saved 300 with lot 100 and default 5 gives 3, while saved 4 stays 4.
            if (lot > 1 && saved >= lot && saved % lot == 0 && saved > ticketDefault)
                return Math.Round(saved / lot);

            return saved;
        }

        // Non-positive Lots or MaxCap count as unset; a lot count takes precedence over a cap.
        int lots = group.Lots > 0 ? group.Lots : 0;
        int cap = group.MaxCap > 0 ? group.MaxCap : 0;
        double savedMax = savedLimit?.Max ?? 0;
        double savedBreakup = savedLimit?.Breakup ?? 0;

        if (lots > 0)
        {
            double maxShares = lots * lot;
            double breakupShares = lot;

            // On lot books the max default is the lot count and breakup one lot; on unit books
            // both are in shares.
            double maxTicketDefault = lotBook ? lots : maxShares;
            double breakupTicketDefault = lotBook ? 1 : lot;

            double maxQty = FromSaved(savedMax, maxShares, maxTicketDefault);
            double breakupQty = FromSaved(savedBreakup, breakupShares, breakupTicketDefault);
            // The group's lot count caps the max, and breakup never exceeds a positive max.
            if (maxQty > maxTicketDefault) maxQty = maxTicketDefault;
            if (maxQty > 0 && breakupQty > maxQty) breakupQty = maxQty;
            return new QtyLimit(maxQty, breakupQty);
        }

        if (cap > 0)
        {
            // The cap is compared with the saved max without unit conversion.
            double maxQty = savedMax > 0 ? Math.Min(savedMax, cap) : cap;
            // Passing lot as shareDefault turns a saved breakup of exactly one lot in shares into
            // 1 on lot books; on unit books a positive saved breakup is kept.
            double breakupQty = savedBreakup > 0 ? FromSaved(savedBreakup, lot, 1) : (lotBook ? 1 : lot);
            if (maxQty > 0 && breakupQty > maxQty) breakupQty = maxQty;
            return new QtyLimit(maxQty, breakupQty);
        }

        // Without a group rule the saved max is used even when zero, and only a missing breakup
        // gets the one-lot default.
        return new QtyLimit(savedMax, savedBreakup > 0 ? savedBreakup : (lotBook ? 1 : lot));
    }

    /// <summary>Parses the per-script limit list for one exchange.</summary>
    public static Dictionary<string, QtyLimit> Parse(JsonElement raw, string exchange)
    {
        var map = new Dictionary<string, QtyLimit>(StringComparer.OrdinalIgnoreCase);
        // The upper-cased exchange is looked up as a section key, and TryGetProperty matches that
        // key case-sensitively.
        string ex = (exchange ?? string.Empty).ToUpperInvariant();

        JsonElement rows = raw;

        // Rows without a symbol or tagged with another exchange are skipped, untagged rows are
        // kept, and a repeated symbol overwrites the earlier row.
        if (raw.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in raw.EnumerateArray())
            {
                string sym = Txt(row, "symbol").ToUpperInvariant();
                if (sym.Length == 0) continue;
                string rowEx = Txt(row, "exchange");
                if (rowEx.Length > 0 && !rowEx.Equals(ex, StringComparison.OrdinalIgnoreCase)) continue;
                // Max comes from the first of max, max_qty, quantity or qty that holds a number;
                // if none does, it is 0.
                map[sym] = new QtyLimit(Num(row, "max", "max_qty", "quantity", "qty"), Num(row, "breakup", "breakup_qty"));
            }
            return map;
        }

        if (raw.ValueKind != JsonValueKind.Object) return map;

        // An object keyed by exchange is narrowed to that section; otherwise the whole object is
        // read as symbol to limit.
        if (raw.TryGetProperty(ex, out var scoped) && scoped.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            rows = scoped;

        // The recursive call receives an array, so it ends in the array branch above.
        if (rows.ValueKind == JsonValueKind.Array)
            return Parse(rows, exchange);

        if (rows.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in rows.EnumerateObject())
            {
                // Exchange and wrapper keys are skipped so other exchanges' sections and envelope
                // fields are not read as symbols.
                if (Books.Contains(prop.Name) || Meta.Contains(prop.Name)) continue;
                map[prop.Name.ToUpperInvariant()] = LimitOf(prop.Value);
            }
        }
        return map;
    }

    /// <summary>The quantity sheet stored for ONE group id: settings { "NSE": {"CRUDE": {max,breakup},...} }.</summary>
    public static Dictionary<string, QtyLimit> GroupSheet(JsonElement raw, string exchange, string groupId)
    {
        var map = new Dictionary<string, QtyLimit>(StringComparer.OrdinalIgnoreCase);
        // Expects raw.groups[exchange][groupId]; a missing or non-object level yields an empty
        // map. The exchange key must match case exactly, while groupId ignores case.
        if (raw.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(groupId)) return map;
        if (!raw.TryGetProperty("groups", out var groups) || groups.ValueKind != JsonValueKind.Object) return map;
        if (!groups.TryGetProperty(exchange, out var byGroup) || byGroup.ValueKind != JsonValueKind.Object) return map;
        if (!TryGetIgnoreCase(byGroup, groupId, out var sheet) || sheet.ValueKind != JsonValueKind.Object) return map;

        foreach (var script in sheet.EnumerateObject())
            map[script.Name.ToUpperInvariant()] = LimitOf(script.Value);
        return map;
    }

    /// <summary>
    /// Unwraps a setting from its { "data": ... } or { "value": ... } envelope when that
    /// holds an object or array; otherwise the element itself is the setting.
    /// </summary>
    public static JsonElement SettingValue(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return root;   // stored bare as an array or a value
        // data is checked before value, so a root holding both returns data.
        if (root.TryGetProperty("data", out var data) && data.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            return data;                                     // { "data": { exchange -> group -> sheet } }
        if (root.TryGetProperty("value", out var value) && value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            return value;
        return root;                                         // the setting is stored bare (no wrapper)
    }

    /// <summary>The trader's already-assigned group id for one book, or "" if none is recorded.</summary>
    public static string AssignedGroup(System.Text.Json.Nodes.JsonObject detail, string exchange)
    {
        if (detail?["group_quantity_group"] is not System.Text.Json.Nodes.JsonObject m) return "";
        // Tries the exchange as given, then upper- and lower-cased, so a key stored in either case
        // is found.
        var node = m[exchange] ?? m[exchange.ToUpperInvariant()] ?? m[exchange.ToLowerInvariant()];
        // A string value is returned as is; other node kinds become their JSON text, so a number 7
        // gives "7", and no entry gives "".
        return node is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : (node?.ToString() ?? "");
    }

    /// <summary>Limits already on the trader's own row, if the server pre-filled them.</summary>
    public static Dictionary<string, QtyLimit> FromDetail(System.Text.Json.Nodes.JsonObject detail, string exchange)
    {
        var map = new Dictionary<string, QtyLimit>(StringComparer.OrdinalIgnoreCase);
        // script_quantity_settings is read first, so a symbol in both takes its
        // group_quantity_settings limit.
        foreach (string key in new[] { "script_quantity_settings", "group_quantity_settings" })
        {
            if (detail?[key] is not System.Text.Json.Nodes.JsonObject jo) continue;
            // The node is re-serialized into a JsonDocument because Parse reads a JsonElement.
            using var doc = JsonDocument.Parse(jo.ToJsonString());
            foreach (var kv in Parse(doc.RootElement, exchange)) map[kv.Key] = kv.Value;
        }
        return map;
    }

    // a value is either {max,breakup} or a bare number (max qty only)
    private static QtyLimit LimitOf(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Object)
            return new QtyLimit(Num(v, "max", "max_qty"), Num(v, "breakup", "breakup_qty"));
        // A bare number or numeric string sets only max and leaves breakup 0; any other kind
        // yields the default QtyLimit.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)) return new QtyLimit(d, 0);
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d2)) return new QtyLimit(d2, 0);
        return default;
    }

    private static bool LooksLikeLimit(JsonElement obj)
        => obj.ValueKind == JsonValueKind.Object && (obj.TryGetProperty("max", out _) || obj.TryGetProperty("breakup", out _));

    private static bool TryGetIgnoreCase(JsonElement obj, string name, out JsonElement value)
    {
        // Exact-case lookup first, then the first property whose name matches ignoring case.
        if (obj.TryGetProperty(name, out value)) return true;
        foreach (var p in obj.EnumerateObject())
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) { value = p.Value; return true; }
        value = default;
        return false;
    }

    private static string Txt(JsonElement obj, string name)
    {
        // Numbers come back as their raw JSON text; other kinds and missing properties give an
        // empty string.
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v))
            return v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.ToString(), _ => "" };
        return "";
    }

    private static double Num(JsonElement obj, params string[] names)
    {
        // Names are tried in order; a name that is present but not numeric is passed over, and 0
        // results when none parse.
        foreach (var n in names)
        {
            if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(n, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)) return d;
                if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d2)) return d2;
            }
        }
        return 0;
    }
}
