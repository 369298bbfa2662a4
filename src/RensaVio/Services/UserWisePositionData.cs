/*
 * Turns a JSON payload of open positions into a sorted user list and display rows, reading each
 * field under several alternative property names. Parse reads the optional warming flag and the
 * users array, takes the first array found under rows, positions or data, and maps each element to
 * a raw row. It then passes those rows through NetByUserContract, which merges rows that share a
 * user, exchange and contract into one netted row. ApplyParents can be called afterwards to fill
 * empty parent names from a lookup.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

// Parse of the server's user-wise open-position payload.
public sealed class UserWisePositionData
{
    public List<UserWiseRow> Rows { get; } = new();
    public List<UserOption> Users { get; } = new();
    public bool Warming { get; private set; }

    public static UserWisePositionData Parse(JsonElement root)
    {
        var d = new UserWisePositionData();
        if (root.TryGetProperty("warming", out var w) &&
            w.ValueKind == JsonValueKind.True) d.Warming = true;

        if (root.TryGetProperty("users", out var users) &&
            users.ValueKind == JsonValueKind.Array)
        {
            // Users whose id is missing or not an integer are skipped; labels are upper-cased,
            // then sorted ignoring case.
            foreach (var u in users.EnumerateArray())
                if (u.TryGetProperty("id", out var id) && id.TryGetInt64(out var n))
                    d.Users.Add(new UserOption(n, Str(u, "label").ToUpperInvariant()));
            d.Users.Sort((a, b) =>
                string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        }

        JsonElement plain = default;
        bool hasPlain = false;
        // Only the first of these keys holding an array is used; later keys are ignored even if
        // present.
        foreach (var key in new[] { "rows", "positions", "data" })
        {
            if (root.TryGetProperty(key, out var r) && r.ValueKind == JsonValueKind.Array)
            {
                plain = r;
                hasPlain = true;
                break;
            }
        }
        if (hasPlain)
        {
            var raw = new List<UserWiseRow>();
            foreach (var r in plain.EnumerateArray())
            {
                string sym = FirstStr(r, "symbol", "script").ToUpperInvariant();
                string exp = FirstStr(r, "expiry_label", "expiry");
                double pl = FirstNum(r, "pl", "mtm", "m2m", "profit", "total_pl");
                double realized = FirstNum(r, "realized_pl", "realised_pnl", "realized");
                string ck = FirstStr(r, "contract_key", "instrument_key");
                // The expiry is appended only when the symbol does not already contain it: symbol
                // GOLD with expiry OCT gives "GOLD OCT", while "GOLDOCT" stays as it is.
                string displaySymbol = exp.Length > 0 && !sym.Contains(exp,
                    StringComparison.OrdinalIgnoreCase) ? sym + " " + exp : sym;
                // Because FirstNum treats zero as missing, pl falls through pl, mtm, m2m and
                // profit to total_pl. TotalPl uses a nonzero total_pl, otherwise pl + realized. A
                // missing contract key becomes the display symbol, and a lot size of zero or less
                // becomes 1.
                raw.Add(new UserWiseRow
                {
                    PositionDate = When(FirstStr(r, "created_at", "opened_at", "position_opened_at")),
                    Days = (int)FirstNum(r, "days"),
                    Username = UserLabel(r),
                    Parent = FirstStr(r, "parent_user", "parent").ToUpperInvariant(),
                    Exchange = FirstStr(r, "exchange", "exch").ToUpperInvariant(),
                    Symbol = displaySymbol,
                    Side = FirstStr(r, "position", "side", "trade_type").ToUpperInvariant(),
                    Qty = FirstNum(r, "qty", "quantity", "net_qty"),
                    Avg = FirstNum(r, "avg_rate", "avg_price", "atp", "price"),
                    Cmp = CloseSide(FirstStr(r, "position", "side", "trade_type"), r),
                    Pl = pl,
                    PlPercent = FirstNum(r, "pct_pl"),
                    Realized = realized,
                    TotalPl = Math.Abs(FirstNum(r, "total_pl")) > 1e-7 ? FirstNum(r, "total_pl") : pl + realized,
                    Margin = FirstNum(r, "margin_used", "margin"),
                    UserId = UserIdOf(r),
                    ContractKey = ck.Length > 0 ? ck : displaySymbol,
                    LotSize = FirstNum(r, "lot_size", "lotsize") > 0
                        ? FirstNum(r, "lot_size", "lotsize") : 1,
                    Frozen = r.TryGetProperty("oryx_settled", out var fr) &&
                             fr.ValueKind == JsonValueKind.True,
                });
            }
            d.Rows.AddRange(NetByUserContract(raw));
        }
        return d;
    }

    // Per user + exchange + contract_key, net the rows by side: buys minus
    // sells gives the side and quantity; the average is weighted over the
    // winning side's rows; a flat group shows the gross quantity.
    private static List<UserWiseRow> NetByUserContract(List<UserWiseRow> raw)
    {
        var outs = new List<UserWiseRow>();
        // The group key uses the contract key, or the symbol when the key is empty. A single-row
        // group is kept unchanged.
        foreach (var grp in raw.GroupBy(r =>
            $"{r.UserId}|{r.Exchange}|{(r.ContractKey.Length > 0 ? r.ContractKey : r.Symbol)}"))
        {
            var g = grp.ToList();
            if (g.Count == 1) { outs.Add(g[0]); continue; }
            // Any side other than SELL, including an empty one, counts as a buy.
            double buyQty = g.Where(x => !string.Equals(
                x.Side, "SELL", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Qty);
            double sellQty = g.Where(x => string.Equals(
                x.Side, "SELL", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Qty);
            double net = buyQty - sellQty;
            string side = net < 0 ? "SELL" : "BUY";
            double qty = Math.Abs(net);
            // Example: a buy of 4 and a sell of 4 give net 0, so the row shows BUY with quantity
            // 8.
            if (qty <= 0) qty = buyQty + sellQty; // perfect hedge: show gross
            // The weighted average uses only the winning side's rows. Example: buy 5 @100, buy 3
            // @104 and sell 2 @110 give BUY 6 at (500+312)/8 = 101.5. If no row's side exactly
            // matches, as with blank-side buys, the whole group is used instead.
            var leg = g.Where(x => string.Equals(
                x.Side, side, StringComparison.OrdinalIgnoreCase)).ToList();
            if (leg.Count == 0) leg = g;
            double legQ = leg.Sum(x => x.Qty);
            double wAvg = legQ > 0 ? leg.Sum(x => x.Avg * x.Qty) / legQ : 0;
            var first = g[0];
            double pl = g.Sum(x => x.Pl), realized = g.Sum(x => x.Realized),
                marg = g.Sum(x => x.Margin);
            // Merged values: the earliest date (nulls are ignored by Min), the most days, summed
            // P&L and margin, and the first positive price and lot size from the leg (0 if none).
            // PlPercent is recomputed as pl / margin × 100, so 300 on 15000 gives 2. The row is
            // Frozen only when every source row is.
            outs.Add(new UserWiseRow
            {
                PositionDate = g.Min(x => x.PositionDate),
                Days = g.Max(x => x.Days),
                Username = first.Username,
                Parent = first.Parent,
                Exchange = first.Exchange,
                Symbol = first.Symbol,
                Side = side,
                Qty = qty,
                Avg = wAvg,
                Cmp = leg.Select(x => x.Cmp).FirstOrDefault(v => v > 0d),
                Pl = pl,
                PlPercent = marg > 0 ? pl / marg * 100d : first.PlPercent,
                Realized = realized,
                TotalPl = pl + realized,
                Margin = marg,
                UserId = first.UserId,
                ContractKey = first.ContractKey,
                LotSize = leg.Select(x => x.LotSize).FirstOrDefault(v => v > 0d),
                Frozen = g.All(x => x.Frozen),
            });
        }
        // Final order is username, then exchange, then symbol, all ignoring case. The sort covers
        // pass-through single rows as well.
        outs.Sort((a, b) =>
        {
            int k = string.Compare(a.Username, b.Username, StringComparison.OrdinalIgnoreCase);
            if (k != 0) return k;
            k = string.Compare(a.Exchange, b.Exchange, StringComparison.OrdinalIgnoreCase);
            return k != 0 ? k
                : string.Compare(a.Symbol, b.Symbol, StringComparison.OrdinalIgnoreCase);
        });
        return outs;
    }

    /// <summary>
    /// Fills a parent only where the payload gave none; existing parents are never overwritten. The
    /// lookup key is the upper-cased username.
    /// </summary>
    public void ApplyParents(IReadOnlyDictionary<string, string> parents)
    {
        foreach (var r in Rows)
            if (r.Parent.Length == 0 && parents.TryGetValue(r.Username, out var p))
                r.Parent = p;
    }

    public static UserWisePositionData Sample()
    {
        var d = new UserWisePositionData();
        d.Users.Add(new UserOption(2, "DEMOCLIENT"));
        d.Users.Add(new UserOption(3, "DEMOMASTER1"));
        d.Rows.Add(new UserWiseRow
        {
            PositionDate = new DateTime(2026, 9, 18),
            Days = 23,
            Username = "DEMOCLIENT",
            Parent = "DEMOMASTER",
            Exchange = "MCX",
            Symbol = "GOLD",
            Side = "BUY",
            Qty = 2,
            Avg = 128450,
            Cmp = 128920,
            Pl = 4230,
            PlPercent = 2.82,
            Realized = 0,
            TotalPl = 4230,
            Margin = 150000,
            UserId = 2,
        });
        return d;
    }

    /// <summary>
    /// Empty or unparseable text gives null. A UTC value, for example one ending in Z, is converted
    /// to India Standard Time; local or unspecified values are returned unchanged.
    /// </summary>
    private static DateTime? When(string s)
    {
        if (s.Length == 0) return null;
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var d)) return null;
        if (d.Kind == DateTimeKind.Utc)
            d = TimeZoneInfo.ConvertTimeFromUtc(
                d, TimeZoneInfo.FindSystemTimeZoneById("India Standard Time"));
        return d;
    }

    /// <summary>
    /// Prices the position at the side that would close it: a sell at the ask, a buy at the bid. It
    /// falls back to the last traded price when that quote is zero or absent. Any side containing
    /// SELL counts as a sell.
    /// </summary>
    private static double CloseSide(string side, JsonElement r)
    {
        bool sell = (side ?? "").ToUpperInvariant().Contains("SELL");
        double bid = FirstNum(r, "bid_price", "bid");
        double ask = FirstNum(r, "ask_price", "ask");
        double ltp = FirstNum(r, "ltp", "current_price", "cmp");
        if (sell && ask > 0) return ask;
        if (!sell && bid > 0) return bid;
        return ltp;
    }

    /// <summary>
    /// Prefers top-level username or system_id, then system_id or name inside a nested user object,
    /// otherwise an empty string.
    /// </summary>
    private static string UserLabel(JsonElement r)
    {
        string u = FirstStr(r, "username", "system_id");
        if (u.Length > 0) return u.ToUpperInvariant();
        if (r.TryGetProperty("user", out var u2) && u2.ValueKind == JsonValueKind.Object)
        {
            u = FirstStr(u2, "system_id", "name");
            if (u.Length > 0) return u.ToUpperInvariant();
        }
        return "";
    }

    /// <summary>
    /// Zero means no id; the nested user object is consulted only when a top-level user_id gives
    /// zero.
    /// </summary>
    private static long UserIdOf(JsonElement r)
    {
        long id = FirstLong(r, "user_id");
        if (id != 0) return id;
        if (r.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.Object)
            return FirstLong(u, "id", "user_id");
        return 0;
    }

    /// <summary>
    /// Accepts integer numbers or integer strings; zero, fractional and non-numeric values are
    /// skipped in favour of the next name.
    /// </summary>
    private static long FirstLong(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            if (obj.ValueKind != JsonValueKind.Object ||
                !obj.TryGetProperty(n, out var v)) continue;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long i) && i != 0) return i;
            if (v.ValueKind == JsonValueKind.String &&
                long.TryParse(v.GetString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var p) && p != 0)
                return p;
        }
        return 0;
    }

    private static string FirstStr(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            string v = Str(obj, n);
            if (v.Length > 0) return v;
        }
        return "";
    }

    /// <summary>
    /// Example: {"pl":0,"mtm":12.5} read as pl, mtm gives 12.5. When every alias is zero or absent,
    /// it re-reads the first name, which yields 0 or a value too small to count.
    /// </summary>
    private static double FirstNum(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            double v = Num(obj, n);
            if (Math.Abs(v) > 1e-7) return v;   // 0 reads as "unknown" → try next alias
        }
        return names.Length > 0 ? Num(obj, names[0]) : 0d;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text; booleans, nulls, objects and arrays give an empty
    /// string.
    /// </summary>
    private static string Str(JsonElement obj, string name)
    {
        return obj.ValueKind == JsonValueKind.Object &&
            obj.TryGetProperty(name, out var v) ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.ToString(),
                _ => "",
            } : "";
    }

    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object ||
            !obj.TryGetProperty(name, out var v))
            return 0d;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d))
            return d;
        // Numeric strings parse with the invariant culture and no thousands separator, so
        // "1,234.5" reads as 0.
        return v.ValueKind == JsonValueKind.String &&
               double.TryParse(v.GetString(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var s) ? s : 0d;
    }
}
