using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TradingServer;

public sealed class User
{
    public long Id;
    public long? ParentId;
    public string Username = "", Password = "", Role = "customer", Name = "", Status = "active", Mobile = "", City = "";
    public string? Totp;
    public double PlShare, BrkSharing;
    public bool Bet = true, CloseOnly, MarginSquareOff;
    public DateTime Created, Updated;
    public List<string> Exchanges = [];
    public JsonObject Detail = [];
    public bool Staff => Role != "customer";
}

public sealed class Script
{
    public long Id;
    public string Ex = "", Sym = "";
    public double Lot = 1, Base, Ltp, Open, High, Low, Volume, BidQty, AskQty;
    public DateTime Expiry, Ltt;
    public bool Watch, Banned;
    public string? Under, Opt; // option: underlying and CE/PE
    public long SpotId;
    public double Strike;
}

public sealed class Trade
{
    public long Id, UserId, ScriptId;
    public string Side = "BUY", Status = "executed", Ip = "", Device = "", Method = "Self", OrderType = "Market", Reason = "";
    public double Qty, Price, Ref, Brk;
    public double? Deal, DeletedPl;
    public DateTime At;
    public DateTime? Opened, DeletedAt;
    public string? DeletedBy;
    public bool Live => Status == "executed" && DeletedAt == null;
}

/// <summary>A coin movement (category other) or a trade posting (brokerage / profit / loss).</summary>
public sealed record Posting(long Id, long UserId, DateTime At, double Amount, string Type, string Category, string By);

public sealed class Login
{
    public long Id, UserId;
    public DateTime Utc;
    public DateTime? OutUtc, AccessUtc;
    public string Ip = "", Device = "", Ua = "", Status = "success", Token = "";
}

public sealed class Position
{
    public required User U;
    public required Script S;
    public double Qty, Avg; // Qty signed: + long, - short
    public DateTime Opened;
}

/// <summary>In-memory state. Every request runs under one lock (see Program.cs).</summary>
public static class Db
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly DateTime Start = DateTime.Now;
    public static List<User> Users = [];
    public static List<Script> Scripts = [];
    public static List<Trade> Trades = [];
    public static List<Posting> Coins = [];     // coin ledger (stored)
    public static List<Posting> Postings = [];  // derived from trades
    public static List<Position> Positions = [];
    public static List<Login> Logins = [];
    public static Dictionary<string, JsonNode?> Settings = [];
    public static Dictionary<string, double> DefaultMargin = [];
    public static JsonArray OptionDefs = [];
    public static JsonObject DefaultDetail = [];
    public static readonly Dictionary<string, long> Tokens = [];
    public static readonly Dictionary<string, (long User, DateTime Until)> Challenges = [];

    public static User? U(long id) => Users.Find(u => u.Id == id);
    public static User? U(string name) => Users.Find(u => u.Username.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
    public static Script Sc(long id) => Scripts.First(s => s.Id == id);

    // ---------------------------------------------------------------- seed
    public static void Load(string path)
    {
        var seed = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var defDetail = DefaultDetail = seed["default_detail_settings"]?.AsObject() ?? [];
        foreach (var (k, v) in seed["default_margin_pct"]?.AsObject() ?? []) DefaultMargin[k] = (double)v!;
        foreach (var n in seed["users"]!.AsArray().Select(x => x!))
        {
            var u = new User
            {
                Id = (long)n!["id"]!, Username = S(n, "username").ToUpperInvariant(), Password = S(n, "password"),
                Role = S(n, "role"), Name = S(n, "name"), Status = S(n, "status", "active"), Mobile = S(n, "mobile"), City = S(n, "city"),
                Totp = n["totp_secret"]?.GetValue<string>(), PlShare = D(n, "pl_share"), BrkSharing = D(n, "brk_sharing"),
                Bet = n["bet_enabled"]?.GetValue<bool>() ?? true, CloseOnly = n["close_only"]?.GetValue<bool>() ?? false,
                MarginSquareOff = n["margin_square_off"]?.GetValue<bool>() ?? false,
                Created = Start.Date.AddDays(-D(n, "created_days")).AddHours(10.5),
                Exchanges = n["exchanges"]?.AsArray().Select(x => (string)x!).ToList() ?? [],
                Detail = (JsonObject)defDetail.DeepClone(),
            };
            if (u.Name.Length == 0) u.Name = u.Username;
            u.Updated = u.Created;
            foreach (var (k, v) in n["detail"]?.AsObject() ?? []) u.Detail[k] = v?.DeepClone();
            Users.Add(u);
        }
        foreach (var n in seed["users"]!.AsArray().Select(x => x!))
            if (n!["parent"] is { } p) U((long)n["id"]!)!.ParentId = U((string)p!)!.Id;

        foreach (var n in seed["scripts"]!.AsArray().Select(x => x!))
            Scripts.Add(new Script
            {
                Id = (long)n!["id"]!, Ex = S(n, "exchange"), Sym = S(n, "symbol"), Lot = D(n, "lot", 1), Base = D(n, "base"),
                Expiry = Start.Date.AddDays(D(n, "expiry", 30)), Watch = n["watch"]?.GetValue<bool>() ?? false,
            });
        OptionDefs = seed["options"]?.AsArray() ?? [];
        foreach (var o in OptionDefs)
        {
            var spot = Sc((long)o!["spot_id"]!);
            long id = (long)o["first_id"]!;
            double step = D(o, "step", 50), atm = Math.Round(spot.Base / step) * step;
            int n = (int)D(o, "strikes", 7);
            foreach (var e in o["expiries"]!.AsArray())
                for (int i = 0; i < n; i++)
                    foreach (var cp in new[] { "CE", "PE" })
                    {
                        double k = atm + (i - n / 2) * step;
                        Scripts.Add(new Script
                        {
                            Id = id++, Ex = S(o, "market"), Sym = $"{S(o, "underlying")}{k:0}{cp}", Lot = D(o, "lot", 1),
                            Expiry = Start.Date.AddDays((double)e!), Under = S(o, "underlying"), Opt = cp, Strike = k, SpotId = spot.Id,
                        });
                    }
        }
        Market.Init();

        long tid = 1;
        foreach (var n in seed["trades"]!.AsArray().Select(x => x!))
        {
            var u = U(S(n!, "user"))!;
            var cands = Scripts.Where(s => s.Sym.Equals(S(n, "symbol"), StringComparison.OrdinalIgnoreCase)).OrderBy(s => s.Expiry).ToList();
            var sc = cands[(int)D(n, "expiry_index")];
            var t = new Trade
            {
                Id = tid++, UserId = u.Id, ScriptId = sc.Id, Side = S(n, "side"), Qty = D(n, "qty"), Price = D(n, "price"),
                At = When(n), Status = S(n, "status", "executed"), Ip = "203.0.113." + D(n, "ip", 20), Device = S(n, "device"),
                Method = S(n, "method", "Self"), OrderType = S(n, "order_type", "Market"), Reason = S(n, "reason"),
                DeletedBy = n["deleted_by"]?.GetValue<string>(), DeletedPl = n["pl"]?.GetValue<double>(),
            };
            t.Ref = D(n, "ref", t.Price);
            if (t.DeletedBy != null) t.DeletedAt = Start.Date.AddDays(-D(n, "deleted_days")).AddHours(17).AddMinutes(t.Id);
            t.Brk = Brokerage(u, sc, t.Qty, t.Price);
            Trades.Add(t);
        }
        foreach (var n in seed["ledger"]!.AsArray().Select(x => x!))
            AddCoins(U(S(n!, "user"))!.Id, D(n, "coins"), S(n, "description"), S(n, "by"), When(n).Date.AddHours(11));
        // An opening credit at creation makes each coin ledger add up to the seeded balance.
        foreach (var n in seed["users"]!.AsArray().Select(x => x!))
        {
            var u = U((long)n!["id"]!)!;
            double diff = D(n, "coins") - CoinBalance(u.Id);
            if (Math.Abs(diff) > 0.001) Coins.Insert(0, new Posting(0, u.Id, u.Created, diff, "Opening credit", "other", u.ParentId is long p ? U(p)!.Username : "SYSTEM"));
        }
        Coins = Coins.OrderBy(c => c.At).Select((c, i) => c with { Id = i + 1 }).ToList();
        foreach (var n in seed["logins"]!.AsArray().Select(x => x!))
        {
            var at = When(n!).ToUniversalTime();
            Logins.Add(new Login
            {
                Id = Logins.Count + 1, UserId = U(S(n, "user"))!.Id, Utc = at, Ip = "203.0.113." + D(n, "ip", 20), Ua = S(n, "ua"),
                Device = S(n, "device"), Status = S(n, "status", "success"),
                OutUtc = n["out_minutes"] is { } o ? at.AddMinutes((double)o) : null, AccessUtc = S(n, "status", "success") == "success" ? at.AddMinutes(25) : null,
            });
        }
        foreach (var (k, v) in seed["settings"]?.AsObject() ?? []) Settings[k] = v?.DeepClone();
        BuildBook();
    }

    static DateTime When(JsonNode n) => n["minutes"] is { } m
        ? Start.AddMinutes(-(double)m)
        : Start.Date.AddDays(-D(n, "days")).Add(TimeSpan.Parse(S(n, "time", "10:00"), Inv));

    public static string S(JsonNode n, string k, string def = "") => n[k] is JsonValue v ? v.ToString() : def;
    public static double D(JsonNode n, string k, double def = 0) =>
        n[k] is JsonValue v && double.TryParse(v.ToString(), NumberStyles.Float, Inv, out var d) ? d : def;

    // ---------------------------------------------------------------- money
    public static double Mult(Script s) => s.Ex is "NSE" or "BSE" or "OTHERS" or "CDS" ? 1 : s.Lot;

    /// <summary>Brokerage from the user's detail_settings.brokerage[exchange]: a % of turnover or an amount per lot.</summary>
    public static double Brokerage(User u, Script s, double qty, double price)
    {
        var rule = u.Detail["brokerage"]?[s.Ex];
        double rate = rule?["rate"] is JsonValue r ? (double)r : 0;
        double lots = s.Ex is "NSE" or "BSE" or "CDS" ? qty / s.Lot : qty;
        return R((string?)rule?["mode"] == "lot" ? lots * rate : qty * Mult(s) * price * rate / 100);
    }

    public static double CoinBalance(long userId) => R(Coins.Where(c => c.UserId == userId).Sum(c => c.Amount));

    public static Posting AddCoins(long userId, double amount, string desc, string by, DateTime? at = null)
    {
        var p = new Posting(Coins.Count + 1, userId, at ?? DateTime.Now, amount, desc, "other", by);
        Coins.Add(p);
        return p;
    }

    /// <summary>Nets the executed trades into positions (average cost); closing trades get their realised deal.</summary>
    public static void BuildBook()
    {
        var book = new Dictionary<(long, long), Position>();
        Postings = [];
        foreach (var t in Trades.Where(t => t.Live).OrderBy(t => t.At).ThenBy(t => t.Id))
        {
            var s = Sc(t.ScriptId);
            double q = t.Side == "BUY" ? t.Qty : -t.Qty;
            if (!book.TryGetValue((t.UserId, s.Id), out var p) || p.Qty == 0)
                book[(t.UserId, s.Id)] = p = new Position { U = U(t.UserId)!, S = s, Qty = 0, Avg = t.Price, Opened = t.At };
            t.Opened = p.Opened;
            t.Deal = null;
            if (p.Qty == 0 || Math.Sign(p.Qty) == Math.Sign(q))
            {
                p.Avg = (p.Avg * Math.Abs(p.Qty) + t.Price * Math.Abs(q)) / (Math.Abs(p.Qty) + Math.Abs(q));
                p.Qty += q;
            }
            else
            {
                double closed = Math.Min(Math.Abs(p.Qty), Math.Abs(q));
                t.Deal = R((t.Price - p.Avg) * closed * Mult(s) * Math.Sign(p.Qty));
                double left = p.Qty + q;
                if (Math.Sign(left) == Math.Sign(q) && left != 0) { p.Avg = t.Price; p.Opened = t.At; }
                p.Qty = left;
            }
            var by = U(t.UserId)!.Username;
            if (t.Brk > 0)
                Postings.Add(new Posting(0, t.UserId, t.At, -t.Brk, t.Deal == null ? "Brokerage [O]" : "Brokerage [C]", "brokerage", by));
            if (t.Deal is double d && d != 0)
                Postings.Add(new Posting(0, t.UserId, t.At.AddSeconds(1), d, (d > 0 ? "Profit [" : "Loss [") + s.Sym + "]", d > 0 ? "profit" : "loss", by));
        }
        Positions = book.Values.Where(p => Math.Abs(p.Qty) > 1e-9).OrderBy(p => p.U.Username).ThenBy(p => p.S.Sym).ToList();
    }

    public static double R(double v) => Math.Round(v, 2);

    // ---------------------------------------------------------------- who sees whom
    public static HashSet<long> Subtree(long id)
    {
        var set = new HashSet<long> { id };
        for (bool grew = true; grew;)
        {
            grew = false;
            foreach (var u in Users)
                if (u.ParentId is long p && set.Contains(p) && set.Add(u.Id)) grew = true;
        }
        return set;
    }

    public static HashSet<long> Visible(User me) =>
        me.Role == "super_admin" ? Users.Select(u => u.Id).ToHashSet() : me.Staff ? Subtree(me.Id) : [me.Id];

    // ---------------------------------------------------------------- dates
    public static string Wall(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string Utc(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string Iso(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);
    public static string ExpLabel(Script s) => s.Expiry.ToString("dd MMM yyyy", Inv);
    public static DateTime Monday(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    static readonly string[] DayFormats = ["yyyy-MM-dd", "dd MMM yyyy", "d MMM yyyy", "dd/MM/yyyy", "dd-MM-yyyy", "M/d/yyyy"];

    public static DateTime? Day(string s) =>
        DateTime.TryParseExact(s.Trim().Replace("Sept", "Sep"), DayFormats, Inv, DateTimeStyles.None, out var d) ? d.Date : null;

    /// <summary>A period as [from, to): All/Any/empty, Today, Yesterday, This/Last Week, This/Last Month,
    /// Last N Days, "A To B" (yyyy-MM-dd or dd MMM yyyy) or one day. Null when unreadable.</summary>
    public static (DateTime From, DateTime To)? Period(string? p)
    {
        var today = DateTime.Today;
        p = (p ?? "").Trim();
        switch (p.ToLowerInvariant())
        {
            case "" or "all" or "any": return (DateTime.MinValue, DateTime.MaxValue);
            case "today": return (today, today.AddDays(1));
            case "yesterday": return (today.AddDays(-1), today);
            case "this week": return (Monday(today), Monday(today).AddDays(7));
            case "last week": return (Monday(today).AddDays(-7), Monday(today));
            case "this month": return (today.AddDays(1 - today.Day), today.AddDays(1 - today.Day).AddMonths(1));
            case "last month": return (today.AddDays(1 - today.Day).AddMonths(-1), today.AddDays(1 - today.Day));
        }
        var m = Regex.Match(p, @"^last\s+(\d+)\s+days?$", RegexOptions.IgnoreCase);
        if (m.Success) return (today.AddDays(1 - int.Parse(m.Groups[1].Value, Inv)), today.AddDays(1));
        var parts = Regex.Split(p, @"\s+to\s+", RegexOptions.IgnoreCase);
        if (parts.Length == 2 && Day(parts[0]) is DateTime a && Day(parts[1]) is DateTime b)
            return a <= b ? (a, b.AddDays(1)) : (b, a.AddDays(1));
        if (parts.Length == 1 && Day(p) is DateTime one) return (one, one.AddDays(1));
        return null;
    }
}
