using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using static TradingServer.Db;

namespace TradingServer;

/// <summary>A refused call: answered as {"message"} with the given status.</summary>
public sealed class Fail(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

/// <summary>Request helpers and the JSON shapes several endpoints share.</summary>
public static class Api
{
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };
    const StringComparison Oic = StringComparison.OrdinalIgnoreCase;

    public static IResult Ok(object o) => Results.Json(o, Json);
    public static bool Eq(string? a, string? b) => string.Equals(a, b, Oic);
    /// <summary>An empty or "All ..." filter value.</summary>
    public static bool AnyOf(string f) => f.Length == 0 || Eq(f, "ALL") || f.StartsWith("All ", Oic);
    public static User Me(HttpContext c) => (User)c.Items["me"]!;
    public static string Q(HttpContext c, string k) => c.Request.Query[k].ToString().Trim();
    public static long L(string? s) => long.TryParse(s, NumberStyles.Integer, Inv, out var v) ? v : 0;
    public static int Limit(HttpContext c, int def) => int.TryParse(Q(c, "limit"), out var l) && l > 0 ? l : def;
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static async Task<JsonObject> Body(HttpContext c)
    {
        try
        {
            using var reader = new StreamReader(c.Request.Body);
            var text = await reader.ReadToEndAsync();
            return text.Trim().Length == 0 ? [] : JsonNode.Parse(text) as JsonObject ?? throw new Fail(400, "The body must be a JSON object.");
        }
        catch (JsonException) { throw new Fail(400, "Invalid JSON body."); }
    }

    public static string Str(JsonObject b, params string[] keys)
    {
        foreach (var k in keys)
            if (b[k] is JsonValue v && v.ToString().Trim() is { Length: > 0 } s) return s;
        return "";
    }

    public static double Num(JsonObject b, params string[] keys)
    {
        foreach (var k in keys)
            if (b[k] is JsonValue v && double.TryParse(v.ToString(), NumberStyles.Float, Inv, out var d)) return d;
        return 0;
    }

    public static bool Bool(JsonNode? n) => n is JsonValue v && v.ToString().ToLowerInvariant() is "true" or "1" or "yes" or "on";

    public static void StaffOnly(HttpContext c)
    {
        if (!Me(c).Staff) throw new Fail(403, "Not allowed for this account.");
    }

    /// <summary>A user the caller may see and manage.</summary>
    public static User Target(HttpContext c, long id)
    {
        var u = U(id) ?? throw new Fail(404, "User not found.");
        if (!Visible(Me(c)).Contains(u.Id)) throw new Fail(403, "This user is not under your account.");
        return u;
    }

    /// <summary>The users a report covers: the caller's downline, or the user_id's subtree within it.</summary>
    public static HashSet<long> Scope(HttpContext c)
    {
        var vis = Visible(Me(c));
        long uid = L(Q(c, "user_id"));
        if (uid <= 0) return vis;
        var sub = Subtree(uid);
        sub.IntersectWith(vis);
        return sub;
    }

    /// <summary>date=yyyy-MM-dd and/or period=... as [from, to).</summary>
    public static (DateTime From, DateTime To) Range(HttpContext c)
    {
        var p = Period(Q(c, "period")) ?? throw new Fail(400, "Unknown period: " + Q(c, "period"));
        var date = Q(c, "date");
        if (date.Length == 0) return p;
        var d = Day(date) ?? throw new Fail(400, "Unknown date: " + date);
        return (d > p.From ? d : p.From, d.AddDays(1) < p.To ? d.AddDays(1) : p.To);
    }

    /// <summary>exchange/category and symbol/script filters (All = no filter).</summary>
    public static bool Match(Script s, HttpContext c)
    {
        var ex = Q(c, "exchange");
        if (ex.Length == 0) ex = Q(c, "category");
        var sym = Q(c, "symbol");
        if (sym.Length == 0) sym = Q(c, "script");
        return (AnyOf(ex) || Eq(s.Ex, ex)) && (AnyOf(sym) || Eq(s.Sym, sym) || Eq(s.Sym + " " + ExpLabel(s), sym));
    }

    public static string TypeLabel(User u) => u.Role switch { "super_admin" => "Admin", "manager" => "Master", _ => "Client" };
    public static string ParentName(User u) => u.ParentId is long p ? U(p)?.Username ?? "" : "";

    /// <summary>The user picker of the report pages: everyone the caller sees (a client sees itself).</summary>
    public static List<object> UserOptions(User me)
    {
        var vis = Visible(me);
        return Users.Where(u => vis.Contains(u.Id) && (u.Id != me.Id || !me.Staff)).OrderBy(u => u.Username)
            .Select(u => (object)new { id = u.Id, label = u.Username, username = u.Username, role = u.Role }).ToList();
    }

    public static Dictionary<string, object?> UserJson(User u, bool full)
    {
        var parent = u.ParentId is long p ? U(p) : null;
        double coins = CoinBalance(u.Id);
        double realised = Trades.Where(t => t.Live && t.UserId == u.Id).Sum(t => (t.Deal ?? 0) - t.Brk);
        var last = Logins.Where(l => l.UserId == u.Id && l.Status == "success").MaxBy(l => l.Utc);
        var d = new Dictionary<string, object?>
        {
            ["id"] = u.Id, ["user_id"] = u.Id, ["username"] = u.Username, ["system_id"] = u.Username, ["name"] = u.Name,
            ["role"] = u.Role, ["user_type"] = TypeLabel(u), ["parent"] = parent?.Username ?? "", ["parent_user"] = parent?.Username ?? "",
            ["parent_id"] = parent?.Id, ["managed_by"] = parent?.Id, ["credit"] = coins, ["coin_balance"] = coins,
            ["balance"] = R(coins + realised), ["pl_share"] = u.PlShare, ["profit_loss_sharing"] = u.PlShare, ["brk_sharing"] = u.BrkSharing,
            ["child_pl_cap"] = u.Role == "super_admin" ? 100 : u.PlShare, ["status"] = u.Status, ["bet_enabled"] = u.Bet,
            ["close_only"] = u.CloseOnly, ["margin_square_off"] = u.MarginSquareOff, ["mobile"] = u.Mobile, ["city"] = u.City,
            ["exchanges"] = u.Exchanges, ["two_factor"] = u.Totp != null,
            ["created_raw"] = Wall(u.Created), ["last_login_raw"] = last == null ? "" : Wall(last.Utc.ToLocalTime()),
            ["created_at"] = Iso(u.Created), ["updated_at"] = Iso(u.Updated),
        };
        if (full)
        {
            d["detail_settings"] = u.Detail;
            d["parent_brk_values"] = parent?.Detail["brk_settings"]?["values"] ?? new JsonObject();
            d["parent_lot_values"] = parent?.Detail["brk_settings"]?["lot_values"] ?? new JsonObject();
        }
        return d;
    }

    public static object TradeJson(Trade t)
    {
        var s = Sc(t.ScriptId);
        bool done = t.Status == "executed";
        string shown = t.At.ToString("dd-MM-yyyy hh:mm tt", Inv);
        return new
        {
            id = t.Id, user_id = t.UserId, username = U(t.UserId)!.Username, symbol = s.Sym, expiry_label = ExpLabel(s), exchange = s.Ex,
            lot_size = s.Lot, instrument_key = Market.Key(s), trade_type = t.Side, qty = t.Qty, price = t.Price, brk = t.Brk, deals = t.Deal,
            created_raw = Wall(t.At), filled_raw = done ? Wall(t.At) : "", position_opened_raw = done && t.Opened is DateTime o ? Wall(o) : "",
            order_time = shown, execution_time = done ? shown : "", success_time = done ? shown : "",
            ip_address = t.Ip, device_id = t.Device, reference_price = t.Ref, method = t.Method, status = t.Status,
            status_label = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t.Status), order_type = t.OrderType, reason = t.Reason,
        };
    }

    // ---------------------------------------------------------------- positions
    public static double PosPl(Position p) =>
        R((Market.Exit(p.S, p.Qty) - p.Avg) * Math.Abs(p.Qty) * Mult(p.S) * Math.Sign(p.Qty));

    /// <summary>Margin blocked: the user's trade_margin_settings for the script (percent of value or amount per lot),
    /// else the exchange default percent.</summary>
    public static double Margin(Position p)
    {
        var tm = p.U.Detail["trade_margin_settings"];
        var values = tm?["values"] as JsonObject;
        double value = Math.Abs(p.Qty) * Mult(p.S) * p.S.Ltp, lots = p.S.Ex is "NSE" ? Math.Abs(p.Qty) / p.S.Lot : Math.Abs(p.Qty);
        foreach (var k in new[] { p.S.Id.ToString(Inv), p.S.Sym + "-" + p.S.Ex, p.S.Sym })
            if (values?[k] is JsonValue v && double.TryParse(v.ToString(), NumberStyles.Float, Inv, out var x))
                return R(Eq((string?)tm!["type"], "Amount") ? x * lots : value * x / 100);
        return R(value * DefaultMargin.GetValueOrDefault(p.S.Ex, 10) / 100);
    }

    public static object PosRow(Position p, DateTime weekFrom)
    {
        var s = p.S;
        var (bid, ask) = Market.BidAsk(s);
        double pl = PosPl(p), margin = Margin(p), q = Math.Abs(p.Qty), avg = Math.Round(p.Avg, 4);
        double real = R(Trades.Where(t => t.Live && t.UserId == p.U.Id && t.ScriptId == s.Id && t.At >= weekFrom).Sum(t => t.Deal ?? 0));
        bool buy = p.Qty > 0;
        return new
        {
            user_id = p.U.Id, username = p.U.Username, parent_user = ParentName(p.U), exchange = s.Ex, symbol = s.Sym,
            expiry_label = ExpLabel(s), expiry = s.Expiry.ToString("yyyy-MM-dd", Inv), contract_key = Market.Key(s), instrument_key = Market.Key(s),
            position = buy ? "BUY" : "SELL", side = buy ? "BUY" : "SELL", qty = q, avg_rate = avg, ltp = s.Ltp, bid_price = bid, ask_price = ask,
            lot_size = s.Lot, margin_used = margin, pl, pct_pl = margin > 0 ? R(pl / margin * 100) : 0, realized_pl = real, total_pl = R(pl + real),
            created_at = Wall(p.Opened), days = (DateTime.Today - p.Opened.Date).Days,
            buy_qty = buy ? q : 0, sell_qty = buy ? 0 : q, buy_atp = buy ? avg : 0, sell_atp = buy ? 0 : avg, oryx_settled = false,
        };
    }
}
