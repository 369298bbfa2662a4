/*
 * Turns a positions JSON response into summary totals, a user list sorted by label and
 * per-contract position groups sorted by exchange and symbol. Rows come from the first of "rows",
 * "positions" or "data" holding an array, each read through field-name fallbacks, then netted
 * twice: once per user and contract into one leg, then across users into one group whose legs are
 * those user nets. Money in both passes comes from Shares and Mtm, which LiveHouse does not call.
 * The Str, Num and related helpers return zero or an empty string for missing or mistyped
 * properties instead of throwing.
 */
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>Summary totals plus per-contract groups parsed from the positions response.</summary>
public sealed class PositionData
{
    public bool Warming { get; private set; }
    /// <summary>
    /// Null only when the response has no "summary" object; with one, Parse always assigns a
    /// number, possibly zero.
    /// </summary>
    public double? BookTotal { get; private set; }
    /// <summary>
    /// Taken only from "m2m_pnl", with no fallback, so it is 0 when that field is absent.
    /// </summary>
    public double ClientM2m { get; private set; }
    public double Realised { get; private set; }
    public double Brokerage { get; private set; }
    public List<PositionGroup> Groups { get; } = new();
    public List<UserOption> Users { get; } = new();

    /// <summary>Live book total: the API total moved by the live client rows' money
    /// against the snapshot it was taken with. Returns the total and the live money.</summary>
    public static (double Total, double Live) LiveHouse(IReadOnlyList<PositionGroup> liveClientRows, bool house,
        double apiTotal, double m2mSnap)
    {
        double sum = 0;
        foreach (var row in liveClientRows) sum += row.Pl;
        // House view negates the client sum. Example: rows Pl 100 and -30 give sum 70, live -70;
        // with apiTotal 1000 and m2mSnap -50 the total is 1000 + (-70 + 50) = 980.
        var live = house ? -sum : sum;
        return (apiTotal + (live - m2mSnap), live);
    }

    public static PositionData Parse(JsonElement root)
    {
        var data = new PositionData
        {
            Warming = root.TryGetProperty("warming", out var w) && w.ValueKind == JsonValueKind.True,
        };
        if (root.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.Object)
        {
            // An explicit "total" wins even when it is zero or an unparseable string (HasNum
            // accepts any string); otherwise the first nonzero of m2m_pnl and total_mtm is used.
            data.BookTotal = HasNum(s, "total") ? Num(s, "total")
                : FirstNum(s, "m2m_pnl", "total_mtm");
            data.ClientM2m = HasNum(s, "m2m_pnl") ? Num(s, "m2m_pnl") : 0;
            data.Realised = FirstNum(s,
                "realised_pnl", "realized_pl", "realised_net");
            data.Brokerage = FirstNum(s, "brokerage", "brokerage_abs");
        }
        if (root.TryGetProperty("users", out var users) && users.ValueKind == JsonValueKind.Array)
        {
            foreach (var u in users.EnumerateArray())
            {
                // Users without an integer id are skipped; labels are upper-cased before the
                // case-insensitive sort.
                if (!u.TryGetProperty("id", out var uid) || !uid.TryGetInt64(out var id)) continue;
                data.Users.Add(new UserOption(id, Str(u, "label").ToUpperInvariant()));
            }
            data.Users.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        }

        // Build a per-user, per-contract NET position, then fold the users together.
        var raw = new List<(long UserId, string User, string Exchange, string Contract, string Script,
            string Side, double Qty, double Entry, double Ltp, double Margin, double Lot, bool Settled,
            string Key, string Month)>();
        foreach (var row in EnumerateRows(root))
        {
            var exchange = FirstStr(row, "exchange", "exch").ToUpperInvariant();
            var script = FirstStr(row, "symbol", "script", "trading_symbol").ToUpperInvariant();
            var expiry = FirstStr(row, "expiry_label", "expiry");
            var contract = script;
            // The expiry is appended only when the symbol does not already contain it, so "GOLD"
            // with "Dec 2026" becomes "GOLD Dec 2026".
            if (expiry.Length > 0 && !contract.Contains(expiry, StringComparison.OrdinalIgnoreCase))
                contract = contract + " " + expiry;

            // Side from the position/trade type; quantity is unsigned.
            var qty = Math.Abs(FirstNum(row, "qty", "quantity", "net_qty", "lots"));
            var side = FirstStr(row, "position", "side", "trade_type", "type").ToUpperInvariant();
            // Any side text containing SELL counts as a short; everything else, empty included, is
            // a long.
            if (side.Contains("SELL")) side = "SELL"; else side = "BUY";

            var key = FirstStr(row, "contract_key", "instrument_key");
            var entry = FirstNum(row, "avg_rate", "avg_price", "atp", "price", "buyPrice", "position_avg_price");
            var cost = FirstNum(row, "cost_basis", "position_avg_price");
            // A positive cost_basis or position_avg_price overrides whichever entry field was
            // found first.
            if (cost > 0) entry = cost;
            var margin = FirstNum(row, "margin_used", "margin");
            var ltp = FirstNum(row, "ltp", "current_price", "cmp", "ltp_price");
            var bid = FirstNum(row, "bid_price", "bid");
            var ask = FirstNum(row, "ask_price", "ask");
            // Mark at the exit side: ask for a short, bid for a long.
            if (side == "SELL" && ask > 0)
                ltp = ask;
            else if (side != "SELL" && bid > 0)
                ltp = bid;
            // A zero or missing lot size is stored as 1 so Shares never multiplies by zero.
            var lot = FirstNum(row, "lot_size", "lotsize");

            raw.Add((UserIdOf(row), UserLabel(row), exchange, contract, script, side, qty, entry, ltp,
                margin, lot > 0 ? lot : 1, Flag(row, "oryx_settled"), key, MonthOf(expiry, key)));
        }

        // Fold every leg of one user's contract into ONE net position; entry is the
        // qty-weighted average of the net side's legs.
        var flat = new List<(PositionLeg Leg, string Exchange, string Contract, string Script,
            string Key, string Month, double Ltp, bool Frozen)>();
        // The key carries month, not full expiry, so two legs of one user with the same script,
        // month and key fold together and keep the first leg's Contract text.
        foreach (var grp in raw.GroupBy(t => $"{t.UserId}|{t.Exchange}|{t.Script}|{t.Month}|{t.Key}"))
        {
            var legs = grp.ToList();
            var longQ = legs.Where(x => x.Side != "SELL").Sum(x => x.Qty);
            var shortQ = legs.Where(x => x.Side == "SELL").Sum(x => x.Qty);
            var longCost = legs.Where(x => x.Side != "SELL").Sum(x => x.Qty * x.Entry);
            var shortCost = legs.Where(x => x.Side == "SELL").Sum(x => x.Qty * x.Entry);
            // Example: long 3 @100, long 1 @104, short 2 @110 give net +2 BUY with entry (300 +
            // 104) / 4 = 101; the short legs' prices do not affect the entry.
            var net = longQ - shortQ;
            var side = net < 0 ? "SELL" : "BUY";
            var qty = Math.Abs(net);
            if (qty <= 0) continue; // closed out — no risk
            var first = legs[0];
            var atp = side == "SELL"
                ? (shortQ > 0 ? shortCost / shortQ : first.Entry)
                : (longQ > 0 ? longCost / longQ : first.Entry);
            // Falls back to the entry average when the API didn't send a price.
            var ltp = legs.Select(x => x.Ltp).FirstOrDefault(v => v > 0);
            if (ltp <= 0) ltp = atp;
            // Example: MCX, net 2, lot 100, entry 101, price 103 gives 200 shares and Pl (103 -
            // 101) × 200 = 400.
            var pl = Mtm(side, atp, ltp, Shares(qty, first.Exchange, first.Lot));
            // Margin sums every leg, including those on the side that was netted away.
            var leg = new PositionLeg(first.UserId, first.User, qty, atp, pl, legs.Sum(x => x.Margin))
                { Side = side, LotSize = first.Lot, Exchange = first.Exchange };
            flat.Add((leg, first.Exchange, first.Contract, first.Script, first.Key, first.Month, ltp,
                legs.All(x => x.Settled)));
        }

        // Second pass drops the user from the key, folding each user's net into one group per
        // contract.
        foreach (var grp in flat
            .GroupBy(x => $"{x.Exchange}|{x.Script}|{x.Month}|{x.Key}"))
        {
            var legs = grp.ToList();
            var first = legs[0];
            var longQ = legs.Where(x => x.Leg.Side != "SELL").Sum(x => x.Leg.Qty);
            var shortQ = legs.Where(x => x.Leg.Side == "SELL").Sum(x => x.Leg.Qty);
            var net = longQ - shortQ;
            var netSide = net < 0 ? "SELL" : "BUY";
            var qty = Math.Abs(net);
            // Example: one user BUY 2 and another SELL 2 net to zero, so the group shows gross 4
            // on the BUY side instead of disappearing.
            if (qty <= 0) qty = shortQ + longQ; // fully offset is an event, not zero
            if (qty <= 0) continue;

            // ATP = net quantity's own entry average (not the sum of legs).
            var netGroup = legs.Where(x => x.Leg.Side == netSide).ToList();
            if (netGroup.Count == 0) netGroup = legs;
            var netQty = netGroup.Sum(x => x.Leg.Qty);
            // Example: BUY 2 @100, BUY 1 @106 and SELL 1 @110 give net 2 BUY and entry (200 + 106)
            // / 3 = 102, averaged over the net side's whole quantity.
            var atp = netQty > 0
                ? netGroup.Sum(x => x.Leg.AvgRate * x.Leg.Qty) / netQty
                : 0;
            // Pl adds both sides' legs, so the offset side's money stays in the group total.
            var pl = legs.Sum(x => x.Leg.Pl);                   // additive money
            var margin = legs.Sum(x => x.Leg.Margin);
            // CMP: first priced leg on the net side, else the first leg's price.
            var cmp = netGroup.Select(x => x.Ltp).FirstOrDefault(v => v > 0);
            if (cmp <= 0) cmp = first.Ltp;
            var lotSize = netGroup.Select(x => x.Leg.LotSize).FirstOrDefault(v => v > 0);

            // The percentage is Pl over margin × 100, and 0 when margin is zero; legs are listed
            // largest quantity first.
            var head = new PositionGroup(first.Exchange, first.Contract, netSide,
                qty, atp, cmp, pl, margin > 0 ? pl / margin * 100 : 0,
                legs.Select(x => x.Leg)
                    .OrderByDescending(x => x.Qty).ToList())
            {
                InstrumentKey = first.Key,
                ScriptSymbol = first.Script,
                LotSize = lotSize > 0 ? lotSize : 1,
                Frozen = legs.All(x => x.Frozen),
            };
            data.Groups.Add(head);
        }

        // Sorted case-insensitively by exchange, ties broken by Symbol.
        data.Groups.Sort((a, b) =>
        {
            var c = string.Compare(a.Exchange, b.Exchange, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(a.Symbol, b.Symbol, StringComparison.OrdinalIgnoreCase);
        });
        return data;
    }

    /// <summary>Deterministic stand-in so the panel renders before the API is wired.</summary>
    public static PositionData Sample()
    {
        var data = new PositionData();
        data.Users.Add(new UserOption(3, "RAHUL11"));
        data.Users.Add(new UserOption(4, "PRIYA22"));
        // Group figures are fixed literals kept consistent with their legs: 2 + 1 = 3 lots and
        // 2820 + 1410 = 4230.
        data.Groups.Add(new PositionGroup("MCX", "GOLD Dec 2026", "BUY", 3, 128450, 128920, 4230, 1.9,
            new[]
            {
                new PositionLeg(3, "RAHUL11", 2, 128400, 2820, 150000),
                new PositionLeg(4, "PRIYA22", 1, 128550, 1410, 75000),
            }));
        data.Groups.Add(new PositionGroup("NSE", "NIFTY Oct 2026", "SELL", 50, 24520, 24610, -4500, -2.4,
            new[]
            {
                new PositionLeg(3, "RAHUL11", 50, 24520, -4500, 187000),
            }));
        return data;
    }

    private static IEnumerable<JsonElement> EnumerateRows(JsonElement root)
    {
        // The first name present as an array or object wins; a present name of another kind (null,
        // number) falls through to the next name.
        foreach (var name in new[] { "rows", "positions", "data" })
        {
            if (!root.TryGetProperty(name, out var arr)) continue;
            if (arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in arr.EnumerateArray()) yield return row;
                yield break;
            }
            if (arr.ValueKind == JsonValueKind.Object)
            {
                // Recursion handles a nested object such as {"data": {"rows": [...]}}.
                foreach (var row in EnumerateRows(arr)) yield return row;
                yield break;
            }
        }
    }

    // ---------- shared helpers ----------

    /// <summary>Shares = LOT SIZE × TRADED UNITS. NSE/BSE/OTHERS/CDS rows are taken
    /// as sent; every other exchange is multiplied by the lot size.</summary>
    internal static double Shares(double qty, string exchange, double lot) =>
        NoLotMultiplierEx.Contains((exchange ?? "").ToUpperInvariant().Replace('_', '-'))
            ? Math.Abs(qty)
            : Math.Abs(qty) * (lot > 0 ? lot : 1d);

    /// <summary>
    /// Lookup upper-cases the exchange and turns '_' into '-'. Example: MCX qty 2, lot 100 gives
    /// 200 shares; NSE qty 50 gives 50.
    /// </summary>
    private static readonly HashSet<string> NoLotMultiplierEx = new(StringComparer.OrdinalIgnoreCase)
        { "NSE", "BSE", "OTHERS", "CDS" };

    /// <summary>Money: shares × gap between entry and current price, signed by side.</summary>
    internal static double Mtm(string side, double atp, double cmp, double shares)
    {
        // A zero or negative quantity or price gives no money. Example: SELL 50 shares, entry
        // 24520, price 24610 gives (24520 - 24610) × 50 = -4500.
        if (shares <= 0 || atp <= 0 || cmp <= 0) return 0;
        return string.Equals(side, "SELL", StringComparison.OrdinalIgnoreCase)
            ? (atp - cmp) * shares
            : (cmp - atp) * shares;
    }

    private static string MonthOf(string expiry, string instrumentKey)
    {
        var re = new System.Text.RegularExpressions.Regex(
            "(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Month from the instrument key, else from the expiry.
        var m = re.Match(instrumentKey ?? "");
        // The instrument key takes precedence over the expiry text; the result is an upper-case
        // three-letter month or empty.
        if (m.Success) return m.Value.ToUpperInvariant();
        m = re.Match(expiry ?? "");
        return m.Success ? m.Value.ToUpperInvariant() : "";
    }

    private static string FirstStr(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            var v = Str(obj, n);
            // Returns the first name whose value is non-empty, or empty when none is.
            if (v.Length > 0) return v;
        }
        return "";
    }

    private static double FirstNum(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            var v = Num(obj, n);
            // Values within 1e-7 of zero count as absent, so a later name can supply the number.
            if (Math.Abs(v) > 1e-7) return v;
        }
        // When every name is zero or missing, the first name's own near-zero value is returned.
        return names.Length == 0 ? 0 : Num(obj, names[0]);
    }

    /// <summary>
    /// Only a JSON boolean counts; a string "true" yields false.
    /// </summary>
    private static bool Flag(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
        && v.ValueKind is JsonValueKind.True or JsonValueKind.False && v.GetBoolean();

    /// <summary>
    /// Checks presence and kind only; a non-numeric string still passes, and Num then reads it as
    /// 0.
    /// </summary>
    private static bool HasNum(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
        && v.ValueKind is JsonValueKind.Number or JsonValueKind.String;

    /// <summary>User label from the row, else from its nested user object.</summary>
    private static string UserLabel(JsonElement r)
    {
        // Row-level username or system_id is preferred over the nested user object's system_id or
        // name.
        var name = FirstStr(r, "username", "system_id");
        if (name.Length > 0) return name.ToUpperInvariant();
        if (r.TryGetProperty("user", out var nested) && nested.ValueKind == JsonValueKind.Object)
        {
            name = FirstStr(nested, "system_id", "name");
            if (name.Length > 0) return name.ToUpperInvariant();
        }
        return "";
    }

    private static long UserIdOf(JsonElement r)
    {
        // Zero means no id: a row-level 0 falls through to the nested user's id, then its user_id.
        var id = FirstLong(r, "user_id");
        if (id != 0) return id;
        if (r.TryGetProperty("user", out var nested) && nested.ValueKind == JsonValueKind.Object)
            return FirstLong(nested, "id", "user_id");
        return 0;
    }

    private static long FirstLong(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(n, out var v)) continue;
            // Non-integral numbers such as 3.5 fail TryGetInt64 and move on to the next name.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var parsed) && parsed != 0) return parsed;
            if (v.ValueKind == JsonValueKind.String
                && long.TryParse(v.GetString(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed) && parsed != 0)
                return parsed;
        }
        return 0;
    }

    /// <summary>
    /// Numbers are returned as their raw JSON text; other kinds, null included, give an empty
    /// string.
    /// </summary>
    private static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.ToString(),
                _ => "",
            }
            : "";

    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        // Strings are parsed with the invariant culture and no thousands separators, so "12.5"
        // gives 12.5 while "1,234" gives 0.
        return v.ValueKind == JsonValueKind.String
               && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0;
    }
}
