// Stand-in for the firm's trading server (which can't be had here): in-memory state loaded from seed.json,
// answers computed from it. Not the real server.
//
// Run from the repo root:  dotnet run --project stubs/TradingServer -- --urls http://127.0.0.1:5080
// Seed accounts (user / password): ADMIN/admin123, MASTER1/master123, MASTER2/master123, CLIENT1/client123,
// TWOFA/twofa123 (+ authenticator code of JBSWY3DPEHPK3PXP). Nothing is written to disk; a restart re-seeds.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TradingServer;
using static TradingServer.Api;
using static TradingServer.Db;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var app = builder.Build();

var seedPath = new[] { Path.Combine(AppContext.BaseDirectory, "seed.json"), Path.Combine(builder.Environment.ContentRootPath, "seed.json") }
    .FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("seed.json not found beside the server.");
Db.Load(seedPath);

// One request at a time over the shared state; token check for every api/ call but sign-in.
var gate = new SemaphoreSlim(1);
app.Use(async (c, next) =>
{
    await gate.WaitAsync();
    try
    {
        var path = (c.Request.Path.Value ?? "").TrimEnd('/').ToLowerInvariant();
        if (path.StartsWith("/api/") && path is not ("/api/login" or "/api/login/verify-2fa"))
        {
            var auth = c.Request.Headers.Authorization.ToString();
            var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
            if (!Tokens.TryGetValue(token, out var uid) || U(uid) is not User me)
                throw new Fail(401, "Session expired. Please log in again.");
            c.Items["me"] = me;
            c.Items["token"] = token;
            if (Logins.FindLast(l => l.Token == token) is Login l) l.AccessUtc = DateTime.UtcNow;
        }
        await next();
    }
    catch (Exception ex) when (!c.Response.HasStarted)
    {
        c.Response.StatusCode = ex is Fail f ? f.Code : 500;
        await c.Response.WriteAsJsonAsync(new { message = ex is Fail ? ex.Message : "Server error: " + ex.Message });
    }
    finally { gate.Release(); }
});

// ------------------------------------------------------------------ sign-in
object SignIn(User u)
{
    var token = NewToken();
    Tokens[token] = u.Id;
    Logins.Add(new Login { Id = Logins.Count + 1, UserId = u.Id, Utc = DateTime.UtcNow, AccessUtc = DateTime.UtcNow, Ip = "127.0.0.1", Device = "Desktop", Ua = "RensaVio Desktop", Token = token });
    return new { token, user_id = u.Id, name = u.Name, system_id = u.Username, role = u.Role };
}

app.MapPost("/api/login", async (HttpContext c) =>
{
    var b = await Body(c);
    var u = U(Str(b, "user_id", "username"));
    if (u == null || u.Password != Str(b, "password"))
    {
        if (u != null) Logins.Add(new Login { Id = Logins.Count + 1, UserId = u.Id, Utc = DateTime.UtcNow, Ip = "127.0.0.1", Device = "Desktop", Ua = "RensaVio Desktop", Status = "failed" });
        throw new Fail(401, "Invalid User ID or Password.");
    }
    if (u.Status != "active") throw new Fail(403, $"This account is {u.Status}. Contact your master.");
    if (u.Totp == null) return Ok(SignIn(u));
    var challenge = NewToken();
    Challenges[challenge] = (u.Id, DateTime.UtcNow.AddMinutes(5));
    return Ok(new { two_factor = true, challenge, setup = false, secret = "", message = "Enter the 6-digit Authenticator code." });
});

app.MapPost("/api/login/verify-2fa", async (HttpContext c) =>
{
    var b = await Body(c);
    var challenge = Str(b, "challenge");
    if (!Challenges.TryGetValue(challenge, out var ch) || ch.Until < DateTime.UtcNow || U(ch.User) is not User u)
        throw new Fail(401, "Sign-in expired. Please sign in again.");
    if (!Market.TotpOk(u.Totp!, Str(b, "code"))) throw new Fail(401, "Invalid authenticator code.");
    Challenges.Remove(challenge);
    return Ok(SignIn(u));
});

app.MapPost("/api/logout", (HttpContext c) =>
{
    var token = (string)c.Items["token"]!;
    Tokens.Remove(token);
    if (Logins.FindLast(l => l.Token == token) is Login l) l.OutUtc = DateTime.UtcNow;
    return Ok(new { message = "Logged out." });
});

// ------------------------------------------------------------------ dashboard
app.MapGet("/api/dashboard-stats", (HttpContext c) =>
{
    Market.Step();
    var me = Me(c);
    var vis = Visible(me);
    var users = Users.Where(u => vis.Contains(u.Id) && (u.Id != me.Id || !me.Staff)).ToList();
    var trades = Trades.Where(t => t.Live && vis.Contains(t.UserId)).ToList();
    double real = trades.Sum(t => t.Deal ?? 0), brk = trades.Sum(t => t.Brk);
    var coins = Coins.Where(p => vis.Contains(p.UserId) && p.UserId != me.Id).ToList();
    double issued = coins.Where(p => p.Amount > 0).Sum(p => p.Amount), billed = -coins.Where(p => p.Amount < 0).Sum(p => p.Amount);
    int active = users.Count(u => u.Status == "active");
    return Ok(new
    {
        status = true,
        summary = new
        {
            total_users = users.Count, total_managers = users.Count(u => u.Role == "manager"), total_customers = users.Count(u => u.Role == "customer"),
            active_users = active, banned_users = users.Count(u => u.Status == "banned"), total_scripts = Scripts.Count,
            total_coin_balance = R(users.Sum(u => CoinBalance(u.Id))), active_user_ratio = users.Count > 0 ? R(active * 100.0 / users.Count) : 0,
            gross_profit = R(brk - real), cash_inflow = R(issued), coins_issued = R(issued), coins_billed = R(billed),
            settlement_cash = R(brk - real), trading_pl = R(real), open_trades = Positions.Count(p => vis.Contains(p.U.Id)),
            my_coin_balance = CoinBalance(me.Id),
        },
        daily_registrations = Enumerable.Range(0, 7).Select(i => DateTime.Today.AddDays(i - 6))
            .Select(d => new { date = d.ToString("yyyy-MM-dd", Inv), count = users.Count(u => u.Created.Date == d) }),
        live_market = Scripts.Where(s => s.Watch).Select(s => new
        {
            symbol = s.Sym, exchange = s.Ex, base_price = s.Base, current_price = s.Ltp, bid_price = Market.BidAsk(s).Bid, ask_price = Market.BidAsk(s).Ask,
        }),
        recent_users = users.OrderByDescending(u => u.Created).Take(8).Select(u => new
        {
            id = u.Id, name = u.Name, username = u.Username, role = u.Role, status = u.Status, coin_balance = CoinBalance(u.Id), branch = u.City, created_at = Iso(u.Created),
        }),
    });
});

// ------------------------------------------------------------------ market
app.MapGet("/api/market/live", (HttpContext c) =>
{
    Market.Step();
    IEnumerable<Script> q = Scripts;
    if (Q(c, "watchlist") == "1") q = q.Where(s => s.Watch);
    var cat = Q(c, "category");
    if (!AnyOf(cat)) q = q.Where(s => Eq(s.Ex, cat));
    var symbols = Q(c, "symbols").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
    if (symbols.Count > 0) q = q.Where(s => symbols.Contains(s.Sym));
    var search = Q(c, "search");
    if (search.Length > 0) q = q.Where(s => s.Sym.Contains(search, StringComparison.OrdinalIgnoreCase));
    var rows = q.OrderBy(s => s.Ex).ThenBy(s => s.Sym).ThenBy(s => s.Expiry).Take(Limit(c, int.MaxValue)).Select(Market.Quote).ToList();
    return Ok(new { status = true, count = rows.Count, data = rows });
});

app.MapGet("/api/market/option-scripts", (HttpContext c) =>
{
    var market = Q(c, "market");
    var all = Scripts.Where(s => s.Opt != null).ToList();
    var opts = all.Where(s => AnyOf(market) || Eq(s.Ex, market));
    return Ok(new { success = true, data = new { underlyings = opts.Select(s => s.Under).Distinct().Order(), markets = all.Select(s => s.Ex).Distinct() } });
});

app.MapGet("/api/market/option-chain", (HttpContext c) =>
{
    Market.Step();
    var (und, market) = (Q(c, "underlying"), Q(c, "market"));
    var all = Scripts.Where(s => s.Opt != null).ToList();
    var opts = all.Where(s => Eq(s.Under, und) && (AnyOf(market) || Eq(s.Ex, market))).ToList();
    var expiries = opts.Select(s => s.Expiry).Distinct().Order().ToList();
    DateTime? chosen = Day(Q(c, "expiry")) is DateTime d && expiries.Contains(d) ? d : expiries.Count > 0 ? expiries[0] : null;
    object? Leg(Script? s) => s == null ? null : new
    {
        id = s.Id, symbol = s.Sym, ltp = s.Ltp, change = R(s.Ltp - s.Base), percent_change = s.Base > 0 ? R((s.Ltp - s.Base) / s.Base * 100) : 0,
        volume = Math.Round(s.Volume), bid = Market.BidAsk(s).Bid, ask = Market.BidAsk(s).Ask,
    };
    return Ok(new
    {
        success = true,
        data = new
        {
            underlying = und.ToUpperInvariant(), spot = opts.Count > 0 ? Sc(opts[0].SpotId).Ltp : 0,
            expiry = chosen?.ToString("yyyy-MM-dd", Inv) ?? "", expiries = expiries.Select(e => e.ToString("yyyy-MM-dd", Inv)),
            underlyings = all.Select(s => s.Under).Distinct(), markets = all.Select(s => s.Ex).Distinct(),
            rows = opts.Where(s => s.Expiry == chosen).GroupBy(s => s.Strike).OrderBy(g => g.Key)
                .Select(g => new { strike = g.Key, ce = Leg(g.FirstOrDefault(s => s.Opt == "CE")), pe = Leg(g.FirstOrDefault(s => s.Opt == "PE")) }),
        },
    });
});

app.MapGet("/api/market/chart/{symbol}", (HttpContext c, string symbol) =>
{
    var ex = Q(c, "exchange");
    var s = Scripts.Where(s => Eq(s.Sym, symbol) && (AnyOf(ex) || Eq(s.Ex, ex)))
        .OrderBy(s => s.Expiry).FirstOrDefault() ?? throw new Fail(404, $"No script {symbol} on {ex}.");
    var interval = Q(c, "interval") is { Length: > 0 } i ? i : "minute";
    var candles = Market.Candles(s, interval) ?? throw new Fail(400, "Unknown interval: " + interval);
    return Ok(new { status = true, symbol = s.Sym, exchange = s.Ex, interval, candles });
});

app.MapPost("/api/market/script/{id:long}/ban", async (HttpContext c, long id) =>
{
    StaffOnly(c);
    var b = await Body(c);
    var s = Scripts.Find(x => x.Id == id) ?? throw new Fail(404, "Script not found.");
    s.Banned = Bool(b["banned"]);
    return Ok(new { status = true, message = s.Banned ? "Script banned." : "Script allowed.", id = s.Id, trade_banned = s.Banned });
});

// ------------------------------------------------------------------ trades and positions
app.MapGet("/api/trade/admin-list", (HttpContext c) =>
{
    var scope = Scope(c);
    var (from, to) = Range(c);
    var status = Q(c, "status").ToLowerInvariant() switch { "success" or "successful" => "executed", "canceled" => "cancelled", var s => s };
    var trades = Trades.Where(t => t.DeletedAt == null && scope.Contains(t.UserId) && t.At >= from && t.At < to && Match(Sc(t.ScriptId), c)
            && (status is "" or "all" || t.Status == status))
        .OrderByDescending(t => t.At).ThenByDescending(t => t.Id).Take(Limit(c, 5000)).Select(TradeJson).ToList();
    return Ok(new { status = true, count = trades.Count, trades });
});

app.MapGet("/api/trade/deleted-history", (HttpContext c) =>
{
    var scope = Scope(c);
    var (from, to) = Range(c);
    var trades = Trades.Where(t => t.DeletedAt is DateTime d && d >= from && d < to && scope.Contains(t.UserId) && Match(Sc(t.ScriptId), c))
        .OrderByDescending(t => t.DeletedAt).Take(Limit(c, 2000)).Select(t =>
        {
            var s = Sc(t.ScriptId);
            return new
            {
                id = t.Id, user_id = t.UserId, username = U(t.UserId)!.Username, symbol = s.Sym, expiry_label = ExpLabel(s), exchange = s.Ex,
                trade_type = t.Side, qty = t.Qty, price = t.Price, brokerage = t.Brk, realized_pl = t.DeletedPl,
                status = t.DeletedPl == null ? "OPEN" : "CLOSED", trade_created_at = t.At.ToString("dd MMM hh:mm:ss tt", Inv),
                trade_closed_at = t.DeletedPl == null ? "" : t.At.ToString("dd MMM hh:mm:ss tt", Inv), deleted_by_label = t.DeletedBy,
                deleted_at_raw = Wall(t.DeletedAt!.Value), deleted_at = t.DeletedAt.Value.ToString("dd/MM/yyyy hh:mm:ss tt", Inv),
            };
        }).ToList();
    return Ok(new { status = true, count = trades.Count, trades });
});

IResult PositionsAnswer(HttpContext c)
{
    Market.Step();
    var me = Me(c);
    var scope = Scope(c);
    var week = Monday(DateTime.Today);
    var pos = Positions.Where(p => scope.Contains(p.U.Id) && Match(p.S, c)).ToList();
    var weekTrades = Trades.Where(t => t.Live && scope.Contains(t.UserId) && t.At >= week && Match(Sc(t.ScriptId), c)).ToList();
    double m2m = pos.Sum(PosPl), real = weekTrades.Sum(t => t.Deal ?? 0), brk = weekTrades.Sum(t => t.Brk);
    int sign = me.Staff ? -1 : 1; // staff read the house side of the book
    return Ok(new
    {
        status = true, warming = false,
        summary = new { total = R(sign * (m2m + real - brk)), m2m_pnl = R(m2m), realised_pnl = R(sign * real), brokerage = R(brk), open_positions = pos.Count },
        users = UserOptions(me),
        rows = pos.Select(p => PosRow(p, week)).ToList(),
    });
}
app.MapGet("/api/trade/all-positions", PositionsAnswer);
app.MapGet("/api/admin/reports/open-positions", PositionsAnswer);

// ------------------------------------------------------------------ users
app.MapGet("/api/admin/reports/user-list", (HttpContext c) =>
{
    var me = Me(c);
    var vis = Visible(me);
    IEnumerable<User> list = !me.Staff ? [me]
        : Eq(Q(c, "scope"), "own") ? Users.Where(u => u.ParentId == me.Id)
        : Users.Where(u => vis.Contains(u.Id) && u.Id != me.Id);
    var status = Q(c, "status").ToLowerInvariant();
    if (status.Length > 0 && status != "all") list = list.Where(u => u.Status == status);
    var rows = list.OrderBy(u => u.Username).Select(u => UserJson(u, false)).ToList();
    return Ok(new { status = true, count = rows.Count, rows });
});

app.MapGet("/api/users", (HttpContext c) =>
{
    var me = Me(c);
    var vis = Visible(me);
    var type = Q(c, "type").ToLowerInvariant();
    var users = Users.Where(u => vis.Contains(u.Id) && u.Id != me.Id && type switch
    {
        "master" or "manager" => u.Role == "manager",
        "client" or "customer" => u.Role == "customer",
        _ => true,
    }).OrderBy(u => u.Username).Select(u => UserJson(u, false)).ToList();
    return Ok(new { status = true, users });
});

app.MapGet("/api/user/{id:long}", (HttpContext c, long id) => Ok(new { status = true, user = UserJson(Target(c, id), true) }));

app.MapGet("/api/user/{id:long}/userlist", (HttpContext c, long id) =>
{
    var sub = Subtree(Target(c, id).Id);
    sub.Remove(id);
    return Ok(new { status = true, users = Users.Where(u => sub.Contains(u.Id)).OrderBy(u => u.Username).Select(u => UserJson(u, false)).ToList() });
});

app.MapGet("/api/user/{id:long}/sharing", (HttpContext c, long id) =>
{
    var chain = new List<User>();
    for (User? x = Target(c, id); x != null; x = x.ParentId is long p ? U(p) : null) chain.Add(x);
    // Each master keeps its share less what the master below it already holds; the admin keeps the rest.
    List<object> Split(Func<User, double> share)
    {
        var slots = new List<(User U, double Share)>();
        double below = 0;
        foreach (var u in chain)
        {
            double s = u.Role == "manager" ? Math.Max(0, share(u) - below) : u.Role == "super_admin" ? Math.Max(0, 100 - below) : 0;
            if (u.Role == "manager") below = Math.Max(below, share(u));
            slots.Add((u, R(s)));
        }
        slots.Reverse();
        return slots.Select(s => (object)new
        {
            person = s.U.Role == "super_admin" ? "Admin" : $"{TypeLabel(s.U)} ({s.U.Username})", user_id = s.U.Id, share = s.Share,
        }).ToList();
    }
    return Ok(new { status = true, pl_sharing = Split(u => u.PlShare), brokerage_sharing = Split(u => u.BrkSharing) });
});

app.MapPost("/api/user/create", async (HttpContext c) =>
{
    StaffOnly(c);
    var me = Me(c);
    var b = await Body(c);
    var username = Str(b, "username", "system_id").ToUpperInvariant();
    var role = Str(b, "role") is "manager" or "master" ? "manager" : Str(b, "role") is "customer" or "client" ? "customer" : "";
    if (Str(b, "name").Length == 0 || username.Length == 0) throw new Fail(422, "Name and Username are required.");
    if (!Regex.IsMatch(username, @"^[A-Za-z0-9_.-]{3,40}$")) throw new Fail(422, "Username must be 3-40 characters (letters, numbers, _ . -).");
    if (U(username) != null) throw new Fail(409, $"Username {username} is already taken.");
    if (role.Length == 0) throw new Fail(422, "Role must be manager or customer.");
    if (Str(b, "password").Length < 6) throw new Fail(422, "Password must be at least 6 characters.");
    long ownerId = L(Str(b, "parent_id", "managed_by", "under_user_id"));
    var owner = ownerId > 0 ? Target(c, ownerId) : me;
    if (!owner.Staff) throw new Fail(422, "The owner must be a master.");
    double cap = owner.Role == "super_admin" ? 100 : owner.PlShare, share = Num(b, "profit_loss_sharing", "pl_share");
    if (role == "manager" && share > cap + 1e-9) throw new Fail(422, $"PL Sharing cannot exceed {cap:0.##}%.");
    double credit = Num(b, "coin_balance", "credit");
    if (credit < 0 || credit != Math.Floor(credit)) throw new Fail(422, "Credit must be a whole number.");
    if (credit > CoinBalance(me.Id)) throw new Fail(422, $"Insufficient balance. You have {CoinBalance(me.Id):0.##} coins.");
    var u = new User
    {
        Id = Users.Max(x => x.Id) + 1, Username = username, Password = Str(b, "password"), Role = role, Name = Str(b, "name"),
        ParentId = owner.Id, PlShare = role == "manager" ? share : owner.Role == "manager" ? owner.PlShare : 0, BrkSharing = Num(b, "brk_sharing"),
        MarginSquareOff = Bool(b["margin_square_off"]), Mobile = Str(b, "mobile"), City = Str(b, "city"),
        Exchanges = Str(b, "exchange_allow").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(),
        Created = DateTime.Now, Updated = DateTime.Now, Detail = (JsonObject)DefaultDetail.DeepClone(),
    };
    if (b["detail_settings"] is JsonObject ds) foreach (var (k, v) in ds) u.Detail[k] = v?.DeepClone();
    Users.Add(u);
    if (credit > 0)
    {
        AddCoins(me.Id, -credit, $"Credit given to {u.Username}", me.Username);
        AddCoins(u.Id, credit, "Opening credit", me.Username);
    }
    return Ok(new { status = true, message = "User created.", generated = new { system_id = u.Username, user_id = u.Id }, user = UserJson(u, true) });
});

app.MapPut("/api/user/{id:long}", async (HttpContext c, long id) =>
{
    StaffOnly(c);
    var me = Me(c);
    var u = Target(c, id);
    var b = await Body(c);
    foreach (var (k, v) in b)
        switch (k)
        {
            case "bet_enabled": u.Bet = Bool(v); break;
            case "close_only": u.CloseOnly = Bool(v); break;
            case "margin_square_off": u.MarginSquareOff = Bool(v); break;
            case "name" or "mobile" or "city":
                var text = v?.ToString().Trim() ?? "";
                if (k == "name") { if (text.Length == 0) throw new Fail(422, "Name is required."); u.Name = text; }
                else if (k == "mobile") u.Mobile = text; else u.City = text;
                break;
            case "password":
                if ((v?.ToString() ?? "").Length < 6) throw new Fail(422, "Password must be at least 6 characters.");
                u.Password = v!.ToString();
                break;
            case "pl_share" or "profit_loss_sharing": u.PlShare = Num(b, k); break;
            case "brk_sharing": u.BrkSharing = Num(b, k); break;
            case "status":
                var st = (v?.ToString() ?? "").Trim().ToLowerInvariant();
                if (st is not ("active" or "inactive" or "banned")) throw new Fail(422, "Status must be active, inactive or banned.");
                if (u.Id == me.Id && st != "active") throw new Fail(422, "You cannot switch off your own account.");
                // Switching a master off takes everyone under it along and ends their sessions.
                var affected = st == "active" ? [u.Id] : Subtree(u.Id);
                foreach (var x in Users.Where(x => x == u || affected.Contains(x.Id) && x.Status == "active")) { x.Status = st; x.Updated = DateTime.Now; }
                if (st != "active") foreach (var t in Tokens.Where(t => affected.Contains(t.Value)).Select(t => t.Key).ToList()) Tokens.Remove(t);
                break;
            case "detail_settings":
                if (v is not JsonObject o) throw new Fail(422, "detail_settings must be an object.");
                foreach (var (dk, dv) in o) u.Detail[dk] = dv?.DeepClone();
                break;
            case "exchanges" or "exchange_allow":
                u.Exchanges = v is JsonArray a ? a.Select(x => x!.ToString()).ToList()
                    : (v?.ToString() ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
                break;
        }
    u.Updated = DateTime.Now;
    return Ok(new { status = true, message = "User updated.", user = UserJson(u, true) });
});

// ------------------------------------------------------------------ coins
app.MapGet("/api/ledger/transactions", (HttpContext c) =>
{
    var u = Target(c, L(Q(c, "user_id")) is > 0 and var id ? id : Me(c).Id);
    double run = 0;
    var data = Coins.Where(p => p.UserId == u.Id).OrderBy(p => p.Id).Select(p => new
    {
        id = p.Id, user_id = p.UserId, created_at = Wall(p.At), coins = p.Amount, description = p.Type, by = p.By, balance = R(run += p.Amount),
    }).ToList();
    return Ok(new { status = true, user_id = u.Id, coin_balance = CoinBalance(u.Id), data });
});

app.MapPost("/api/coins/update", async (HttpContext c) =>
{
    StaffOnly(c);
    var me = Me(c);
    var b = await Body(c);
    var u = Target(c, L(Str(b, "user_id")));
    if (u.Id == me.Id) throw new Fail(422, "Coins move between you and a user under you; pick another user.");
    double coins = Num(b, "coins", "amount");
    if (coins < 1 || coins != Math.Floor(coins)) throw new Fail(422, "Enter a valid amount.");
    var op = Str(b, "operation").ToLowerInvariant();
    var note = Str(b, "type", "description");
    if (op == "add")
    {
        if (CoinBalance(me.Id) < coins) throw new Fail(422, $"Insufficient balance. You have {CoinBalance(me.Id):0.##} coins.");
        AddCoins(u.Id, coins, note.Length > 0 ? note : "Credit added", me.Username);
        AddCoins(me.Id, -coins, $"Credit given to {u.Username}", me.Username);
    }
    else if (op is "remove" or "subtract")
    {
        if (CoinBalance(u.Id) < coins) throw new Fail(422, $"Insufficient balance. {u.Username} has {CoinBalance(u.Id):0.##} coins.");
        AddCoins(u.Id, -coins, note.Length > 0 ? note : "Debit applied", me.Username);
        AddCoins(me.Id, coins, $"Debit from {u.Username}", me.Username);
    }
    else throw new Fail(422, "operation must be add or remove.");
    return Ok(new { status = true, message = op == "add" ? "Credit added." : "Debit applied.", user_id = u.Id, coin_balance = CoinBalance(u.Id) });
});

// ------------------------------------------------------------------ settings (api/settings/<key>)
app.MapGet("/api/settings/{key}", (string key) => Ok(new { status = true, key, value = Settings.GetValueOrDefault(key)?.DeepClone() ?? new JsonObject() }));
app.MapPost("/api/settings/{key}", async (HttpContext c, string key) =>
{
    StaffOnly(c);
    if (!Regex.IsMatch(key, "^[a-z0-9_]{1,64}$")) throw new Fail(422, "Unknown setting.");
    var b = await Body(c);
    if (!b.ContainsKey("value")) throw new Fail(422, "Send {\"value\": ...}.");
    Settings[key] = b["value"]?.DeepClone();
    return Ok(new { status = true, message = "Saved." });
});

Reports.Map(app);
app.MapFallback(() => Results.Json(new { message = "Not found." }, Api.Json, statusCode: 404));
app.Run();
