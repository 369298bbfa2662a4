using System.Text.Json.Nodes;
using static TradingServer.Api;
using static TradingServer.Db;

namespace TradingServer;

/// <summary>api/admin/reports/* and api/admin/login-history: aggregates of the same trades, positions and ledger.</summary>
public static class Reports
{
    static List<Trade> Executed(HttpContext c, HashSet<long> scope, DateTime from, DateTime to) =>
        Trades.Where(t => t.Live && scope.Contains(t.UserId) && t.At >= from && t.At < to && Match(Sc(t.ScriptId), c)).ToList();

    static List<Position> Open(HttpContext c, HashSet<long> scope) => Positions.Where(p => scope.Contains(p.U.Id) && Match(p.S, c)).ToList();

    /// <summary>Each user with executed trades in the period or an open position: the period's deals, trade count and
    /// brokerage, the symbols traded, and the open M2M now.</summary>
    static (DateTime From, List<(User U, int Trades, double Pl, double Brk, double M2m, string[] Syms)> Users) PerUser(HttpContext c)
    {
        Market.Step();
        var scope = Scope(c);
        var (from, to) = Range(c);
        var trades = Executed(c, scope, from, to);
        var open = Open(c, scope);
        var users = trades.Select(t => t.UserId).Concat(open.Select(p => p.U.Id)).Distinct().Select(id => U(id)!).OrderBy(u => u.Username).Select(u =>
        {
            var mine = trades.Where(t => t.UserId == u.Id).ToList();
            return (u, mine.Count, R(mine.Sum(t => t.Deal ?? 0)), R(mine.Sum(t => t.Brk)), R(open.Where(p => p.U == u).Sum(PosPl)), mine.Select(t => Sc(t.ScriptId).Sym).Distinct().ToArray());
        }).ToList();
        return (from, users);
    }

    public static void Map(WebApplication app)
    {
        // Per client: realised P/L and brokerage of the period, the open M2M now.
        app.MapGet("/api/admin/reports/client-pl", (HttpContext c) =>
        {
            var rows = PerUser(c).Users.Select(x => new
            {
                user_id = x.U.Id, username = x.U.Username, name = x.U.Name, parent_user = ParentName(x.U), parent = ParentName(x.U), pl = x.Pl, brk = -x.Brk,
                realized_pl = R(x.Pl - x.Brk), mtm_pl = x.M2m, netpl = R(x.Pl - x.Brk + x.M2m), total_pl = R(x.Pl + x.M2m),
                coin_balance = CoinBalance(x.U.Id), trades = x.Trades, symbols = x.Syms,
            }).ToList();
            return Ok(new { status = true, users = UserOptions(Me(c)), rows });
        });

        app.MapGet("/api/admin/reports/scriptwise-pl", (HttpContext c) =>
        {
            Market.Step();
            var scope = Scope(c);
            var (from, to) = Range(c);
            var trades = Executed(c, scope, from, to);
            var open = Open(c, scope);
            var rows = trades.Select(t => t.ScriptId).Concat(open.Select(p => p.S.Id)).Distinct().Select(Sc).OrderBy(s => s.Ex).ThenBy(s => s.Sym).Select(s =>
            {
                var mine = trades.Where(t => t.ScriptId == s.Id).ToList();
                double pl = R(mine.Sum(t => t.Deal ?? 0)), brk = R(mine.Sum(t => t.Brk)), m2m = R(open.Where(p => p.S == s).Sum(PosPl));
                return new
                {
                    script_id = s.Id, description = s.Sym, symbol = s.Sym, exchange = s.Ex, expiry_label = ExpLabel(s), pl, brk = -brk,
                    total = R(pl - brk), mtm_pl = m2m, netpl = R(pl - brk + m2m), trades = mine.Count,
                };
            }).ToList();
            return Ok(new { status = true, users = UserOptions(Me(c)), rows });
        });

        // Winners and losers of the period (with_opening=1 adds everything before it).
        app.MapGet("/api/admin/reports/settlement", (HttpContext c) =>
        {
            var scope = Scope(c);
            var (from, to) = Range(c);
            var trades = Executed(c, scope, Q(c, "with_opening") == "1" ? DateTime.MinValue : from, to);
            var rows = trades.GroupBy(t => t.UserId).Select(g =>
            {
                double pl = R(g.Sum(t => t.Deal ?? 0)), brk = -R(g.Sum(t => t.Brk));
                double opening = R(g.Where(t => t.At < from).Sum(t => (t.Deal ?? 0) - t.Brk));
                return new { user_id = g.Key, username = U(g.Key)!.Username, parent_user = ParentName(U(g.Key)!), pl, brk, total = R(pl + brk), opening };
            }).OrderBy(r => r.username).ToList();
            object Side(bool win)
            {
                var list = rows.Where(r => win ? r.total >= 0 : r.total < 0).ToList();
                return new { rows = list, totals = new { pl = R(list.Sum(r => r.pl)), brk = R(list.Sum(r => r.brk)), total = R(list.Sum(r => r.total)) } };
            }
            return Ok(new { status = true, from = from.ToString("yyyy-MM-dd", Inv), profit = Side(true), loss = Side(false) });
        });

        // Ledger: coin movements plus the brokerage / profit / loss postings of the trades, with a running balance per user.
        app.MapGet("/api/admin/reports/account-summary", (HttpContext c) =>
        {
            var me = Me(c);
            var vis = Visible(me);
            var (from, to) = Range(c);
            long uid = L(Q(c, "user_id"));
            var who = uid > 0 ? [Target(c, uid).Id] : vis;
            var running = new Dictionary<long, double>();
            var rows = new List<object>();
            double opening = 0;
            foreach (var p in Coins.Concat(Postings).Where(p => who.Contains(p.UserId)).OrderBy(p => p.At).ThenBy(p => p.Id))
            {
                running[p.UserId] = running.GetValueOrDefault(p.UserId) + p.Amount;
                if (p.At < from) { opening += p.Amount; continue; }
                if (p.At >= to) continue;
                var u = U(p.UserId)!;
                rows.Add(new
                {
                    created_at = Wall(p.At), user_id = u.Id, username = u.Username, user_type = TypeLabel(u), type = p.Type, category = p.Category,
                    debit = p.Amount < 0 ? R(-p.Amount) : 0, credit = p.Amount > 0 ? R(p.Amount) : 0, closing = R(running[p.UserId]), by = p.By,
                });
            }
            var users = Users.Where(u => vis.Contains(u.Id)).OrderBy(u => u.Username).Select(u => new { id = u.Id, username = u.Username });
            return Ok(new { status = true, rows, users, opening = R(opening) });
        });

        // The admin's side of each client's week: 100 - the client's P/L share, of the P/L (negated) and of the brokerage.
        app.MapGet("/api/admin/reports/weekly", (HttpContext c) =>
        {
            var (from, users) = PerUser(c);
            var rows = users.Select(x =>
            {
                double pct = x.U.PlShare > 0 ? 100 - x.U.PlShare : 100, total = R(x.Pl + x.M2m);
                double adminPl = R(-total * pct / 100), adminBrk = R(x.Brk * pct / 100);
                return new
                {
                    user_id = x.U.Id, username = x.U.Username, name = x.U.Name, parent = ParentName(x.U), admin_pct = pct, realized_pl = x.Pl, mtm_pl = x.M2m,
                    total_pl = total, brk = x.Brk, netpl = R(total - x.Brk), admin_profit = adminPl, admin_brokerage = adminBrk, total_admin = R(adminPl + adminBrk),
                };
            }).ToList();
            return Ok(new { status = true, from = from.ToString("yyyy-MM-dd", Inv), rows });
        });

        // One user's bill for [from, to]: per script, the period's buys and sells; open quantity priced at the current quote.
        app.MapGet("/api/admin/reports/live-m2m-bill", (HttpContext c) =>
        {
            Market.Step();
            var u = U(L(Q(c, "user_id"))) ?? throw new Fail(404, "User not found.");
            if (!Visible(Me(c)).Contains(u.Id)) throw new Fail(404, "User not found.");
            var period = Q(c, "period");
            var range = Period(period) ?? (DateTime.MinValue, DateTime.MaxValue);
            var from = Day(Q(c, "from")) ?? range.From;
            var to = Day(Q(c, "to"))?.AddDays(1) ?? range.To;
            var rows = Trades.Where(t => t.Live && t.UserId == u.Id && t.At >= from && t.At < to).GroupBy(t => t.ScriptId).Select(g =>
            {
                var s = Sc(g.Key);
                var buys = g.Where(t => t.Side == "BUY").ToList();
                var sells = g.Where(t => t.Side == "SELL").ToList();
                double bq = buys.Sum(t => t.Qty), sq = sells.Sum(t => t.Qty), bv = buys.Sum(t => t.Qty * t.Price), sv = sells.Sum(t => t.Qty * t.Price);
                double net = bq - sq, mark = Market.Exit(s, net);
                return new
                {
                    symbol = s.Sym, exchange = s.Ex, expiry_label = ExpLabel(s), buy_qty = bq, buy_avg = bq > 0 ? R(bv / bq) : 0, sell_qty = sq,
                    sell_avg = sq > 0 ? R(sv / sq) : 0, net_qty = net, ltp = mark, m2m = R((sv - bv + net * mark) * Mult(s)), brokerage = R(g.Sum(t => t.Brk)),
                };
            }).OrderBy(r => r.exchange).ThenBy(r => r.symbol).ToList();
            double m2mTotal = R(rows.Sum(r => r.m2m)), brkTotal = R(rows.Sum(r => r.brokerage));
            return Ok(new
            {
                status = true, username = u.Username, name = u.Name, period, from = from.ToString("yyyy-MM-dd", Inv),
                to = (to == DateTime.MaxValue ? DateTime.Today : to.AddDays(-1)).ToString("yyyy-MM-dd", Inv),
                rows, total_m2m = m2mTotal, total_brokerage = brkTotal, net = R(m2mTotal - brkTotal),
            });
        });

        app.MapGet("/api/admin/reports/cf-margin-users", (HttpContext c) =>
        {
            var me = Me(c);
            var scope = Scope(c);
            var ex = Q(c, "exchange");
            var rows = Users.Where(u => scope.Contains(u.Id) && u.Role == "customer" && (AnyOf(ex) || u.Exchanges.Any(x => Eq(x, ex))))
                .OrderBy(u => u.Username).Select(u => new
                {
                    user_id = u.Id, username = u.Username, name = u.Name, parent_user = ParentName(u),
                    margin_pct = u.Detail["cf_margin_pct"] is JsonValue v ? (double)v : 100, exchanges = u.Exchanges, balance = CoinBalance(u.Id), status = u.Status,
                }).ToList();
            var vis = Visible(me);
            var masters = Users.Where(u => vis.Contains(u.Id) && u.Staff).OrderBy(u => u.Username).Select(u => new { id = u.Id, label = u.Username });
            return Ok(new { status = true, rows, masters });
        });

        app.MapGet("/api/admin/reports/rejection-logs", (HttpContext c) =>
        {
            var scope = Scope(c);
            var (from, to) = Range(c);
            var rows = Trades.Where(t => t.Status == "rejected" && scope.Contains(t.UserId) && t.At >= from && t.At < to && Match(Sc(t.ScriptId), c))
                .OrderByDescending(t => t.At).Take(Limit(c, 300)).Select(t =>
                {
                    var (s, u) = (Sc(t.ScriptId), U(t.UserId)!);
                    return new
                    {
                        id = t.Id, created_at = t.At.ToString("dd MMM yyyy hh:mm tt", Inv), created_raw = Wall(t.At), reason = t.Reason, user_id = u.Id,
                        username = u.Username, symbol = s.Sym, exchange = s.Ex, trade_type = t.Side, qty = t.Qty, price = t.Price, reference_price = t.Ref,
                        ip_address = t.Ip, device_id = t.Device, trade_by = t.Method == "Self" ? u.Username : ParentName(u),
                    };
                }).ToList();
            return Ok(new { status = true, rows });
        });

        app.MapGet("/api/admin/login-history", (HttpContext c) =>
        {
            var me = Me(c);
            var scope = Scope(c);
            var (from, to) = Range(c);
            var rows = Logins.Where(l => scope.Contains(l.UserId) && l.Utc.ToLocalTime() >= from && l.Utc.ToLocalTime() < to)
                .OrderByDescending(l => l.Utc).Take(Limit(c, 2000)).Select(l =>
                {
                    var u = U(l.UserId)!;
                    return new
                    {
                        id = l.Id, user_id = u.Id, username = u.Username, name = u.Name, role = u.Role, role_badge = TypeLabel(u).ToUpperInvariant(),
                        created_at_raw = Utc(l.Utc), logged_out_raw = l.OutUtc is DateTime o ? Utc(o) : "",
                        last_access_raw = l.AccessUtc is DateTime a ? Utc(a) : "", ip_address = l.Ip, device_id = l.Device, user_agent = l.Ua, status = l.Status,
                    };
                }).ToList();
            var vis = Visible(me);
            var users = Users.Where(u => vis.Contains(u.Id)).OrderBy(u => u.Username)
                .Select(u => new { id = u.Id, label = $"{u.Username} · {(u.Mobile.Length > 0 ? u.Mobile : u.Name)}" });
            return Ok(new { status = true, rows, users });
        });
    }
}
