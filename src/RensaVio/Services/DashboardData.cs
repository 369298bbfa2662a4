/*
 * Turns a dashboard JSON payload into flat numeric totals and three row lists, or builds a fixed
 * preview set of the same shape. Parse reads an optional summary object, then the
 * daily_registrations, live_market and recent_users arrays. Every value goes through the lenient
 * Num and Str helpers, so missing, null or mistyped properties become 0 or an empty string instead
 * of throwing. RoleLabel maps raw role codes to display labels for the user rows.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>Data for the SuperAdmin live dashboard.</summary>
public sealed class DashboardData
{
    /// <summary>
    /// All counts and money totals are doubles because Num returns double; a summary key missing
    /// from the payload leaves its field at 0.
    /// </summary>
    public double TotalUsers, TotalManagers, TotalCustomers, ActiveUsers, BannedUsers, TotalScripts, TotalCoinBalance, ActiveRatio;
    public double GrossProfit, CashInflow, CoinsIssued, CoinsBilled, SettlementCash, TradingPl, OpenTrades;
    /// <summary>
    /// Null means the payload had no number or string for my_coin_balance, as distinct from a real
    /// 0; a string that fails to parse still yields 0.
    /// </summary>
    public double? MyCoinBalance;
    public List<DayCount> Registrations { get; } = new();
    public List<MarketRow> Market { get; } = new();
    public List<RecentUser> Users { get; } = new();

    /// <summary>
    /// Root must be a JSON object, because TryGetProperty throws on any other kind; a missing
    /// summary only leaves the totals at 0.
    /// </summary>
    public static DashboardData Parse(JsonElement root)
    {
        var d = new DashboardData();
        if (root.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.Object)
        {
            d.TotalUsers = Num(s, "total_users"); d.TotalManagers = Num(s, "total_managers");
            d.TotalCustomers = Num(s, "total_customers"); d.ActiveUsers = Num(s, "active_users");
            d.BannedUsers = Num(s, "banned_users"); d.TotalScripts = Num(s, "total_scripts");
            d.TotalCoinBalance = Num(s, "total_coin_balance"); d.ActiveRatio = Num(s, "active_user_ratio");
            d.GrossProfit = Num(s, "gross_profit"); d.CashInflow = Num(s, "cash_inflow");
            d.CoinsIssued = Num(s, "coins_issued"); d.CoinsBilled = Num(s, "coins_billed");
            d.SettlementCash = Num(s, "settlement_cash"); d.TradingPl = Num(s, "trading_pl"); d.OpenTrades = Num(s, "open_trades");
            // The kind check keeps a null, boolean or absent balance from being stored as 0.
            if (s.TryGetProperty("my_coin_balance", out var mb) && mb.ValueKind is JsonValueKind.Number or JsonValueKind.String)
                d.MyCoinBalance = Num(s, "my_coin_balance");
        }
        // Rows whose date does not parse are dropped rather than added with a default date; the
        // int cast truncates the count, so 3.9 becomes 3.
        foreach (var row in List(root, "daily_registrations"))
            if (DateTime.TryParse(Str(row, "date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                d.Registrations.Add(new DayCount(date, (int)Num(row, "count")));
        foreach (var m in List(root, "live_market"))
            d.Market.Add(new MarketRow(Str(m, "symbol"), Str(m, "exchange"), Num(m, "base_price"), Num(m, "current_price"), Num(m, "bid_price"), Num(m, "ask_price")));
        // created_at is parsed with its offset and shown in local time; an unparsable value gives
        // a null date but the user is still listed.
        foreach (var u in List(root, "recent_users"))
            d.Users.Add(new RecentUser(Str(u, "name"), Str(u, "role"), Str(u, "status"), Num(u, "coin_balance"), Str(u, "branch"),
                DateTimeOffset.TryParse(Str(u, "created_at"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var c) ? c.LocalDateTime : null));
        return d;
    }

    /// <summary>
    /// Several backend spellings collapse into one label, so "manager" and "master" both show as
    /// "Master"; matching is case-sensitive, so "Manager" is returned unchanged.
    /// </summary>
    public static string RoleLabel(string role) => role switch
    {
        "super_admin" or "superadmin" or "admin" => "Super Admin",
        "manager" or "master" => "Master",
        "sub_master" or "submaster" => "Sub Master",
        "client" or "customer" => "Client",
        _ => role
    };

    /// <summary>Representative preview data.</summary>
    public static DashboardData Sample()
    {
        var d = new DashboardData
        {
            TotalUsers = 142, TotalManagers = 9, TotalCustomers = 133, ActiveUsers = 128, BannedUsers = 6, TotalScripts = 1864,
            TotalCoinBalance = 48250000, ActiveRatio = 90.1,
            GrossProfit = 8554517.06, CashInflow = 12400000, CoinsIssued = 12400000, CoinsBilled = 3850000,
            SettlementCash = 8554517.06, TradingPl = -214830.50, OpenTrades = 37,
        };
        // Covers the seven days ending today: i = 0 gives today minus 6 days with count 2, and i =
        // 6 gives today with count 6.
        var today = DateTime.Today;
        var counts = new[] { 2, 5, 1, 4, 7, 3, 6 };
        for (var i = 0; i < 7; i++) d.Registrations.Add(new DayCount(today.AddDays(i - 6), counts[i]));
        var market = new[] { ("NIFTY25OCT24500CE", "NSE", 182.40, 211.80), ("NIFTY25OCT24500PE", "NSE", 96.10, 81.35), ("BANKNIFTY25OCTFUT", "NSE", 52140.0, 52388.0),
            ("GOLD25DECFUT", "MCX", 128410.0, 128920.0), ("SILVER25DECFUT", "MCX", 156200.0, 155310.0), ("CRUDEOIL25OCTFUT", "MCX", 5890.0, 5944.0),
            ("NATURALGAS25OCTFUT", "MCX", 268.40, 262.10), ("GIFTNIFTYFUT", "NSE", 24610.0, 24655.0), ("COPPER25OCTFUT", "MCX", 871.20, 874.90),
            ("ZINC25OCTFUT", "MCX", 268.35, 267.10), ("RELIANCE", "NSE", 1412.50, 1428.30), ("HDFCBANK", "NSE", 1002.40, 996.70) };
        // Bid and ask sit 0.05% below and above the current price, rounded to two decimals; a
        // price of 1000.00 gives 999.50 and 1000.50.
        foreach (var (sym, ex, basePrice, cur) in market) d.Market.Add(new MarketRow(sym, ex, basePrice, cur, Math.Round(cur * 0.9995, 2), Math.Round(cur * 1.0005, 2)));
        // Join times are offsets from midnight today, so the first is three hours before today
        // began, not three hours ago.
        d.Users.Add(new RecentUser("Rahul Sharma", "customer", "active", 250000, "Indore", today.AddHours(-3)));
        d.Users.Add(new RecentUser("Priya Traders", "manager", "active", 1200000, "Mumbai", today.AddDays(-1)));
        d.Users.Add(new RecentUser("Amit Verma", "customer", "active", 80000, "Delhi", today.AddDays(-2)));
        d.Users.Add(new RecentUser("Sunil Kumar", "customer", "banned", 0, "Jaipur", today.AddDays(-4)));
        d.Users.Add(new RecentUser("Neha Gupta", "customer", "active", 512000, "Pune", today.AddDays(-5)));
        return d;
    }

    /// <summary>
    /// The array is copied into a list; a non-object element or a missing or non-array property
    /// yields an empty sequence, so callers iterate without checks.
    /// </summary>
    private static IEnumerable<JsonElement> List(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().ToList() : new();
    /// <summary>
    /// A number comes back as its raw JSON text, so 42 reads as "42"; booleans, null, objects and
    /// arrays give an empty string.
    /// </summary>
    private static string Str(JsonElement obj, string name) => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
        ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.ToString() : "" : "";
    /// <summary>
    /// Accepts JSON numbers or invariant numeric strings, so "1.5e3" gives 1500, but "1,500" gives
    /// 0 because the Float style allows no thousands separators.
    /// </summary>
    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var e) ? e : 0;
    }
}
