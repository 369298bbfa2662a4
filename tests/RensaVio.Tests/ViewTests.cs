/*
 * Opens each view page from the main form's sidebar and checks that its grid, combo boxes and
 * status label match the same query made directly against the server's JSON API. Helpers find
 * controls by type and index, read private fields and the non-public Busy property through
 * reflection, and call protected grid handlers to fake clicks that have no public trigger. Most
 * checks build one list of strings from API JSON and a list of the same shape from grid cells, so
 * both row order and content must agree. Press clicks a button and waits for Busy to clear before
 * any result is read.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using RensaVio.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Tests;

/// <summary>The View pages (jobs 8-18), run from the sidebar against the stand-in.</summary>
[Collection("UI")]
public sealed class ViewTests
{
    /// <summary>
    /// Invariant culture keeps the date and number strings built here identical to the API's text
    /// on any machine locale.
    /// </summary>
    private static readonly CultureInfo In = CultureInfo.InvariantCulture;
    /// <summary>
    /// Read once when the class is first used, so every range in the tests is measured from the
    /// same day.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    private static MainForm Open(string user, string password) => Ui.OpenMain(user, password);

    /// <summary>
    /// Clicks the sidebar item whose text equals the title exactly, then returns the first control
    /// of type T in the main form. The page must exist once that click has been handled.
    /// </summary>
    private static T Page<T>(MainForm main, string title) where T : Control
    {
        Ui.Click(Ui.Find<SideMenuItem>(main, i => i.Text == title));
        return Ui.Find<T>(main);
    }

    /// <summary>
    /// GetField with NonPublic does not return private fields declared on a base class, so the loop
    /// walks each base type in turn. A missing name throws MissingFieldException, and a wrong T
    /// fails at the cast.
    /// </summary>
    private static T Field<T>(object o, string name)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
            if (t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) is { } f) return (T)f.GetValue(o)!;
        throw new MissingFieldException(name);
    }

    /// <summary>
    /// Every page read through this helper must declare a private Label field named _status
    /// somewhere in its type chain.
    /// </summary>
    private static string Status(Control page) => Field<Label>(page, "_status").Text;
    private static DataGridView Grid(Control page) => Ui.Find<DataGridView>(page);
    private static List<string[]> Rows(Control page) => Ui.Rows(Grid(page));
    private static List<string> Col(Control page, int i) => Rows(page).Select(r => r[i]).ToList();
    /// <summary>
    /// Combo and Date pick by position in Ui.All's enumeration, so the indexes used in the tests
    /// follow the order the page adds its controls.
    /// </summary>
    private static ComboBox Combo(Control page, int i) => Ui.All<ComboBox>(page).ElementAt(i);
    private static DateTimePicker Date(Control page, int i) => Ui.All<DateTimePicker>(page).ElementAt(i);

    private static void Pick(ComboBox box, string text)
    {
        // Matches on each item's ToString text exactly. On failure the message lists every item,
        // and setting SelectedIndex fires the box's change events just as a user pick does.
        int i = box.Items.Cast<object>().Select(o => o.ToString()).ToList().IndexOf(text);
        Assert.True(i >= 0, $"{text} not in [{string.Join(", ", box.Items.Cast<object>())}]");
        box.SelectedIndex = i;
    }

    /// <summary>
    /// Busy is declared non-public on ReportPageBase, so this helper only works for pages derived
    /// from it.
    /// </summary>
    private static bool Busy(Control page) =>
        (bool)typeof(ReportPageBase).GetProperty("Busy", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page)!;

    private static void Press(ReportPageBase page, string text = "VIEW")
    {
        // Ui.Until returns false on timeout, which fails the assert. The short Ui.Pump afterwards
        // runs before the caller reads the grid.
        Ui.Button(page, text).PerformClick();
        Assert.True(Ui.Until(() => !Busy(page)));
        Ui.Pump(50);
    }

    /// <summary>
    /// Calls the protected OnCellClick directly, so the grid's CellClick handlers run with the
    /// given column and row indexes and no mouse input.
    /// </summary>
    private static void CellClick(DataGridView grid, int column, int row) =>
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(grid, [new DataGridViewCellEventArgs(column, row)]);

    /// <summary>Runs <paramref name="open"/>; the modal it opens is handed to <paramref name="look"/> and closed.</summary>
    private static void Dialog(Action open, Action<Form> look) =>
        Assert.NotEmpty(Ui.NextDialog(open, d => { try { look(d); } finally { d.Close(); } }));

    /// <summary>
    /// Each call signs in afresh to get a token. The Login History test relies on this because
    /// every call adds a sign-in record.
    /// </summary>
    private static JsonElement Api(string user, string password, string path)
    {
        using var api = new ApiClient(Ui.Server) { Token = Ui.SignIn(user, password).Token };
        // The async call runs on the thread pool and is awaited with Result. Blocking the UI
        // thread on a continuation that needs the UI synchronization context would deadlock.
        using var doc = Task.Run(() => api.GetJsonAsync(path)).Result;
        // Clone keeps the element usable after the JsonDocument is disposed at the end of the
        // method.
        return doc.RootElement.Clone();
    }

    private static JsonElement Admin(string path) => Api("ADMIN", "admin123", path);
    /// <summary>
    /// Copies the named array into a list. A missing property throws KeyNotFoundException.
    /// </summary>
    private static List<JsonElement> Arr(JsonElement root, string name) => [.. root.GetProperty(name).EnumerateArray()];
    private static string S(JsonElement e, string name) => e.GetProperty(name).ToString();
    private static double D(JsonElement e, string name) => e.GetProperty(name).GetDouble();
    private static string Day(DateTime d) => d.ToString("yyyy-MM-dd", In);
    /// <summary>
    /// Signs in only to learn the user's id, picking the password by the CLIENT prefix. It also
    /// leaves one more sign-in record.
    /// </summary>
    private static long IdOf(string user) => Ui.SignIn(user, user.StartsWith("CLIENT") ? "client123" : "master123").UserId;

    /// <summary>
    /// Converts the API's 24-hour timestamp into the grid's day-first 12-hour form, so a raw time
    /// of 14:05:00 compares as 02:05:00 PM.
    /// </summary>
    private static string Shown(string raw) =>
        DateTime.ParseExact(raw, "yyyy-MM-dd HH:mm:ss", In).ToString("dd/MM/yyyy hh:mm:ss tt", In);

    // ------------------------------------------------------------------ 8. Market Watch
    [Fact]
    public void MarketWatchTicksFiltersSearchesAndRefreshes() => Ui.Run(() =>
    {
        // A client's main form opens on Market Watch, so only the admin pass clicks the sidebar.
        foreach (var (user, password) in new[] { ("ADMIN", "admin123"), ("CLIENT1", "client123") })
        {
            using var main = Open(user, password);
            var page = user == "ADMIN" ? Page<MarketWatchPage>(main, "Market Watch") : Ui.Find<MarketWatchPage>(main);
            var grid = Grid(page);
            Assert.True(Ui.Until(() => grid.Rows.Count > 0));
            // The watchlist query returns the rows the page shows. Grid columns 1 and 2 are
            // exchange and symbol, and their order must match the API.
            var live = Arr(Api(user, password, "api/market/live?watchlist=1"), "data");
            Assert.Equal(live.Select(q => S(q, "exchange") + " " + S(q, "symbol")), Rows(page).Select(r => r[1] + " " + r[2]));

            var ltp = Col(page, 8);
            // Column 8 must change with no action from the test, which shows live ticks reach the
            // grid.
            Assert.True(Ui.Until(() => !Col(page, 8).SequenceEqual(ltp)), "LTP never ticked");
            // A tick is expected to recolour some cell in column 5 away from its black background.
            Assert.True(Ui.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(r => r.Cells[5].Style.BackColor != Color.Black)), "no flash");
            // The filter, search and refresh checks run only for the admin.
            if (user != "ADMIN") continue;

            // The exchange filter applies as soon as it is picked, with no button press. The row
            // count must equal the API rows for MCX.
            Pick(Combo(page, 0), "MCX");
            Assert.Equal(live.Count(q => S(q, "exchange") == "MCX"), grid.Rows.Count);
            Assert.All(Rows(page), r => Assert.Equal("MCX", r[1]));
            Pick(Combo(page, 1), "GOLD");
            Assert.Equal("GOLD", Assert.Single(Rows(page))[2]);
            // The chained assignment resets the symbol box and then the exchange box to their
            // first entry, which must bring back the full list.
            Combo(page, 0).SelectedIndex = Combo(page, 1).SelectedIndex = 0;
            Assert.Equal(live.Count, grid.Rows.Count);
            // Search is case-insensitive: lower-case "crude" leaves only CRUDEOIL.
            Ui.Find<TextBox>(page).Text = "crude";
            Assert.Equal("CRUDEOIL", Assert.Single(Rows(page))[2]);

            // Clicking the picture box reloads. The status shows "Loading…" straight away and
            // clears when done, and the search text still filters the new rows.
            Ui.Click(Ui.Find<PictureBox>(page));
            Assert.Equal("Loading…", Status(page));
            Assert.True(Ui.Until(() => Status(page) == ""));
            Assert.Equal("CRUDEOIL", Assert.Single(Rows(page))[2]);
        }
        // The parser must keep a row whose id is a string and a row whose id is null.
        using var odd = JsonDocument.Parse("{\"data\":[{\"id\":\"7\",\"symbol\":\"GOLD\"},{\"id\":null,\"symbol\":\"SILVER\"}]}");
        Assert.Equal(["GOLD", "SILVER"], MarketWatchData.Parse(odd.RootElement).Rows.Select(r => r.Symbol));
    });

    // ------------------------------------------------------------------ 9. Option Chain
    [Fact]
    public void OptionChainListsStrikesWithTheAtmRowMarked() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        var page = Page<OptionChainPage>(main, "Option Chain");
        ComboBox exchange = Combo(page, 0), script = Combo(page, 1), expiry = Combo(page, 2);
        // The script box must hold more than its first entry before the first View.
        Assert.True(Ui.Until(() => script.Items.Count > 1));
        Ui.Button(page, "View").PerformClick();
        // View with no script chosen only sets this status.
        Assert.Equal("Select a script first.", Status(page));

        Pick(exchange, "CALLPUT");
        // Changing the exchange reloads the script list. The test waits for NIFTY to appear and
        // for the status to clear.
        Assert.True(Ui.Until(() => script.Items.Contains("NIFTY") && Status(page) == ""));
        Pick(script, "NIFTY");
        Assert.True(Ui.Until(() => expiry.Items.Count > 1));
        var chain = Admin("api/market/option-chain?underlying=NIFTY&market=CALLPUT").GetProperty("data");
        var raws = Arr(chain, "expiries").Select(e => e.GetString()!).ToList();
        // Expiries arrive as yyyy-MM-dd and are listed as dd MMM yyyy after one leading entry, in
        // API order.
        Assert.Equal(raws.Select(r => DateTime.ParseExact(r, "yyyy-MM-dd", In).ToString("dd MMM yyyy", In)), expiry.Items.Cast<object>().Skip(1).Select(o => o.ToString()));

        // Index 2 is the second real expiry, which is why the API query below uses raws[1].
        expiry.SelectedIndex = 2;
        Ui.Button(page, "View").PerformClick();
        Assert.True(Ui.Until(() => Status(page).Contains("strikes")));
        var rows = Arr(Admin($"api/market/option-chain?underlying=NIFTY&market=CALLPUT&expiry={raws[1]}").GetProperty("data"), "rows");
        // Strikes are compared in "0.##" form, so 22500 reads "22500" and 22512.5 reads "22512.5".
        Assert.Equal(rows.Select(r => D(r, "strike").ToString("0.##", In)), Col(page, 3));
        // No cell may hold the dash placeholder, so every strike needs call and put data.
        Assert.All(Rows(page), r => Assert.DoesNotContain("—", r));
        // The spot price is the text after the last colon in the status line.
        double spot = double.Parse(Status(page).Split(':').Last().Trim(), NumberStyles.Any, In);
        // The page marks the at-the-money row with this pale yellow back colour. Exactly one row
        // must have it, and its strike must be the one nearest the spot. OrderBy is stable, so a
        // tie resolves to the first such strike in API order.
        var atm = Grid(page).Rows.Cast<DataGridViewRow>().Where(r => r.DefaultCellStyle.BackColor == Color.FromArgb(255, 244, 204)).ToList();
        Assert.Equal(rows.Select(r => D(r, "strike")).OrderBy(k => Math.Abs(k - spot)).First().ToString("0.##", In), Assert.Single(atm).Cells[3].Value);
    });

    // ------------------------------------------------------------------ 10. Trades
    private static List<string> TradeLines(string user, string password, string query) =>
        Arr(Api(user, password, "api/trade/admin-list?status=executed&" + query), "trades")
            .Select(t => Shown(S(t, "filled_raw")) + " " + S(t, "username") + " " + S(t, "symbol") + " " + S(t, "expiry_label")).ToList();

    /// <summary>
    /// Three grid columns read as the API's four fields: time, user, then symbol and expiry label
    /// together in column 2.
    /// </summary>
    private static List<string> TradeLines(Control page) => Rows(page).Select(r => r[0] + " " + r[1] + " " + r[2]).ToList();

    [Fact]
    public void TradesListTheRangeNewestFirstWithFiltersAndColumns() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        var page = Page<TradesPage>(main, "Trades");
        ComboBox user = Combo(page, 0), exchange = Combo(page, 1), symbol = Combo(page, 2);
        Assert.True(Ui.Until(() => user.Items.Count > 1));
        // Builds "from To to" in ISO form with the spaces already URL-encoded.
        string Range(int days) => $"period={Day(Today.AddDays(-days))}%20To%20{Day(Today)}";

        // Only the start picker moves. Each range is checked against the API for the same span, in
        // the same order.
        Date(page, 0).Value = Today.AddDays(-3);
        Press(page);
        Assert.Equal(TradeLines("ADMIN", "admin123", Range(3)), TradeLines(page));
        Date(page, 0).Value = Today.AddDays(-20);
        Press(page);
        Assert.Equal(TradeLines("ADMIN", "admin123", Range(20)), TradeLines(page));

        Pick(user, "CLIENT1");
        Pick(exchange, "MCX");
        Press(page);
        // The user and exchange picks must match the user_id and exchange parameters of the API
        // query.
        Assert.Equal(TradeLines("ADMIN", "admin123", Range(20) + $"&user_id={IdOf("CLIENT1")}&exchange=MCX"), TradeLines(page));
        user.SelectedIndex = exchange.SelectedIndex = 0;
        Pick(symbol, "GOLD");
        Press(page);
        var gold = TradeLines("ADMIN", "admin123", Range(20) + "&symbol=GOLD");
        // The GOLD list is checked to be non-empty first, so the equality below cannot pass on two
        // empty lists.
        Assert.NotEmpty(gold);
        Assert.Equal(gold, TradeLines(page));

        var grid = Grid(page);
        // Columns 13 and 14 start hidden. Ticking the two boxes shows them without a reload, and
        // their cells must hold each trade's IP address and device id.
        Assert.False(grid.Columns[13].Visible || grid.Columns[14].Visible);
        Ui.Find<CheckBox>(page, c => c.Text == "IP Address").Checked = true;
        Ui.Find<CheckBox>(page, c => c.Text == "DeviceId").Checked = true;
        Assert.True(grid.Columns[13].Visible && grid.Columns[14].Visible);
        var api = Arr(Admin("api/trade/admin-list?status=executed&symbol=GOLD&" + Range(20)), "trades");
        Assert.Equal(api.Select(t => S(t, "ip_address") + " " + S(t, "device_id")), Rows(page).Select(r => r[13] + " " + r[14]));

        Ui.Button(page, "CLEAR").PerformClick();
        // CLEAR empties the grid.
        Assert.Equal(0, grid.Rows.Count);

        using var client = Open("CLIENT1", "client123");
        var own = Page<TradesPage>(client, "Trades");
        Assert.True(Ui.Until(() => Combo(own, 0).Items.Count > 1));
        Date(own, 0).Value = Today.AddDays(-20);
        Press(own);
        // A client signed in to the same page sees the list the API returns for that client's own
        // token.
        Assert.Equal(TradeLines("CLIENT1", "client123", Range(20)), TradeLines(own));
    });

    // ------------------------------------------------------------------ 11. Orders
    [Fact]
    public void OrdersListPendingOrdersAndTheHeaderTickTogglesAll() => Ui.Run(() =>
    {
        foreach (var (who, password) in new[] { ("ADMIN", "admin123"), ("CLIENT2", "client123") })
        {
            using var main = Open(who, password);
            var page = Page<OrdersPage>(main, "Orders");
            // Waits for the user and symbol boxes to load before the first View.
            Assert.True(Ui.Until(() => Combo(page, 0).Items.Count > 1 && Combo(page, 2).Items.Count > 1));
            Date(page, 0).Value = Today.AddDays(-1);
            Press(page);
            // The pending list has no date parameter, so it is cut here to orders from yesterday
            // onward, with order_time parsed as day-first 12-hour text.
            var pending = Arr(Api(who, password, "api/trade/admin-list?status=pending"), "trades")
                .Where(t => DateTime.ParseExact(S(t, "order_time"), "dd-MM-yyyy hh:mm tt", In).Date >= Today.AddDays(-1)).ToList();
            Assert.NotEmpty(pending);
            // Grid columns 1 to 3 read as the API's username, symbol, expiry label and trade type
            // joined by spaces.
            Assert.Equal(pending.Select(t => S(t, "username") + " " + S(t, "symbol") + " " + S(t, "expiry_label") + " " + S(t, "trade_type")),
                Rows(page).Select(r => r[1] + " " + r[2] + " " + r[3]));
            if (who != "ADMIN") continue;

            var grid = Grid(page);
            // Calls the protected header handler for column 0, the tick column, with row -1 and a
            // single left click.
            void Header() => typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(grid, [new DataGridViewCellMouseEventArgs(0, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0))]);
            // The first header click ticks every row, and a cell click then unticks row 0 alone.
            Header();
            Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal(true, r.Cells[0].Value));
            CellClick(grid, 0, 0);
            Assert.Equal(false, grid.Rows[0].Cells[0].Value);
            // A second header click leaves every row unticked, including row 0, which was already
            // cleared.
            Header();
            Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal(false, r.Cells[0].Value));

            var one = pending[0];
            Pick(Combo(page, 0), S(one, "username"));
            Pick(Combo(page, 1), S(one, "exchange"));
            Pick(Combo(page, 2), S(one, "symbol"));
            Press(page);
            // After filtering by the first pending order's user, exchange and symbol, the count
            // must equal the pending orders with that user_id and symbol.
            Assert.Equal(pending.Count(t => S(t, "user_id") == S(one, "user_id") && S(t, "symbol") == S(one, "symbol")), grid.Rows.Count);
            Assert.All(Rows(page), r => Assert.Equal(S(one, "username"), r[1]));
        }
    });

    // ------------------------------------------------------------------ 12. Positions
    /// <summary>The stand-in's rows netted per contract, as "EXCHANGE SYMBOL EXPIRY SIDE QTY".</summary>
    private static List<string> Book(JsonElement answer) =>
        Arr(answer, "rows").GroupBy(r => S(r, "contract_key")).Select(g =>
        {
            // SELL legs count as negative quantity. For example, BUY 3 and SELL 5 net to -2, which
            // prints as "SELL 2". A flat contract prints "BUY 0".
            double net = g.Sum(r => (S(r, "position") == "SELL" ? -1 : 1) * D(r, "qty"));
            var f = g.First();
            return $"{S(f, "exchange")} {S(f, "symbol")} {S(f, "expiry_label")} {(net < 0 ? "SELL" : "BUY")} {Math.Abs(net).ToString("0.##", In)}";
        }).OrderBy(s => s, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Columns 1 to 4 are exchange, "symbol expiry", side and quantity. Both sides sort ordinally,
    /// so only the set of lines is compared.
    /// </summary>
    private static List<string> Book(Control page) =>
        Rows(page).Select(r => $"{r[1]} {r[2]} {r[3]} {r[4]}").OrderBy(s => s, StringComparer.Ordinal).ToList();

    /// <summary>
    /// The page's private footer pieces: index 1 is total P/L, 2 is realised and 3 is brokerage.
    /// </summary>
    private static List<(string Text, double Value)> Footer(Control page) =>
        Field<(string, double)[]>(page, "_footerParts").ToList();

    [Fact]
    public void PositionsNetTheBookMoveWithQuotesFilterAndShowLegs() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        var page = Page<PositionsPage>(main, "Positions");
        var grid = Grid(page);
        Assert.True(Ui.Until(() => grid.Rows.Count > 0 && Combo(page, 0).Items.Count > 1));
        var answer = Admin("api/trade/all-positions");
        Assert.Equal(Book(answer), Book(page));

        var pl = Col(page, 7);
        // Column 7 is P/L, and it must move with incoming quotes within 30 seconds.
        Assert.True(Ui.Until(() => !Col(page, 7).SequenceEqual(pl), 30000), "P/L never moved");
        var summary = answer.GetProperty("summary");
        var footer = Footer(page);
        Assert.Equal("Realised : " + D(summary, "realised_pnl").ToString("N2", In), footer[2].Text);
        Assert.Equal("Brk : " + D(summary, "brokerage").ToString("N2", In), footer[3].Text);
        double rowsPl = Col(page, 7).Sum(v => double.Parse(v, NumberStyles.Any, In));
        // Each row's P/L is rounded for display, so the footer total may differ from their sum by
        // up to 0.01 per row. Four rows allow a gap of 0.04.
        Assert.InRange(double.Parse(footer[1].Text.Split(':')[1], NumberStyles.Any, In), rowsPl - grid.Rows.Count * 0.01, rowsPl + grid.Rows.Count * 0.01);

        // Picks the contract with the most legs and finds its grid row by "symbol expiry".
        // Clicking that row must open a dialog that lists each leg's username.
        var legs = Arr(answer, "rows").GroupBy(r => S(r, "contract_key")).OrderByDescending(g => g.Count()).First().ToList();
        int at = Rows(page).FindIndex(r => r[2] == S(legs[0], "symbol") + " " + S(legs[0], "expiry_label"));
        Dialog(() => CellClick(grid, 0, at), d => Assert.Equal(legs.Select(l => S(l, "username")).OrderBy(u => u),
            Ui.Rows(Ui.Find<DataGridView>(d)).Select(r => r[0]).OrderBy(u => u)));

        Pick(Combo(page, 0), "CLIENT3");
        // Filters apply on the Apply button, not VIEW.
        Press(page, "Apply");
        Assert.Equal(Book(Admin($"api/trade/all-positions?user_id={IdOf("CLIENT3")}")), Book(page));
        // For CLIENT3 the footer's realised and brokerage values are expected to be zero.
        Assert.Equal(["Realised : 0.00", "Brk : 0.00"], Footer(page).Skip(2).Select(p => p.Text));
        // The user filter is reset before the exchange filter, so the MCX check spans all users.
        Combo(page, 0).SelectedIndex = 0;
        Pick(Combo(page, 1), "MCX");
        Press(page, "Apply");
        Assert.Equal(Book(Admin("api/trade/all-positions?exchange=MCX")), Book(page));

        using var client = Open("CLIENT3", "client123");
        var own = Page<PositionsPage>(client, "Positions");
        Assert.True(Ui.Until(() => Grid(own).Rows.Count > 0));
        // A client's own page must match the API answer for that client's token.
        Assert.Equal(Book(Api("CLIENT3", "client123", "api/trade/all-positions")), Book(own));
    });

    // ------------------------------------------------------------------ 13. Deleted Trades
    [Fact]
    public void DeletedTradesFilterByPeriodUserStatusExchangeAndSymbol() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        var page = Page<DeletedTradesPage>(main, "Deleted Trades");
        ComboBox user = Combo(page, 0), status = Combo(page, 1), exchange = Combo(page, 2), symbol = Combo(page, 3);
        Assert.True(Ui.Until(() => user.Items.Count > 1 && symbol.Items.Count > 1));
        // This endpoint takes the period as "dd MMM yyyy To dd MMM yyyy", URL-escaped, unlike the
        // ISO ranges used elsewhere.
        string period = $"{Today.AddDays(-30):dd MMM yyyy} To {Today:dd MMM yyyy}";
        List<JsonElement> Deleted(string q = "") =>
            Arr(Admin("api/trade/deleted-history?period=" + Uri.EscapeDataString(period) + q), "trades");
        List<string> Lines(IEnumerable<JsonElement> rows) => rows.Select(t => S(t, "username") + " " + S(t, "symbol") + " " + S(t, "status")).ToList();
        // Grid columns 0, 1 and 7 are username, symbol and status.
        List<string> Shown() => Rows(page).Select(r => r[0] + " " + r[1] + " " + r[7]).ToList();

        // The first View uses the default range of today to today.
        Press(page);
        Assert.Equal(Lines(Arr(Admin($"api/trade/deleted-history?period={Today:dd MMM yyyy} To {Today:dd MMM yyyy}"), "trades")), Shown());
        Date(page, 0).Value = Today.AddDays(-30);
        Press(page);
        var all = Deleted();
        // At least two deleted trades are needed for the filters below to mean anything.
        Assert.True(all.Count >= 2);
        Assert.Equal(Lines(all), Shown());
        Pick(status, "CLOSED");
        Press(page);
        Assert.Equal(Lines(all.Where(t => S(t, "status") == "CLOSED")), Shown());
        status.SelectedIndex = 0;
        var one = all[0];
        Pick(user, S(one, "username"));
        Pick(exchange, S(one, "exchange"));
        Pick(symbol, S(one, "symbol"));
        Press(page);
        Assert.Equal(Lines(Deleted($"&user_id={S(one, "user_id")}&exchange={S(one, "exchange")}&symbol={S(one, "symbol")}")), Shown());
        // Column 12 must contain the label of whoever deleted the trade.
        Assert.Contains(S(one, "deleted_by_label"), Rows(page)[0][12]);

        using var odd = JsonDocument.Parse("{\"trades\":[{\"username\":\"A\",\"user_id\":null},{\"username\":\"B\",\"user_id\":\"5\"}]}");
        // The parser must keep rows whose user_id is null or a string.
        Assert.Equal(["A", "B"], DeletedTradeData.Parse(odd.RootElement).Rows.Select(r => r.Username));
    });

    // ------------------------------------------------------------------ 14. CF Margin On Users
    [Fact]
    public void CfMarginUsersLoadOnOpenAndViewOpensTheDetail() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        var page = Page<CfMarginUsersPage>(main, "CF Margin On Users");
        // This page loads on open with no button press.
        Assert.True(Ui.Until(() => Grid(page).Rows.Count > 0));
        var rows = Arr(Admin("api/admin/reports/cf-margin-users"), "rows");
        Assert.Equal(rows.Select(r => S(r, "username") + " " + S(r, "parent_user")), Rows(page).Select(r => r[1] + " " + r[2]));
        // Grid row 0 shows the first API row, so its detail dialog is built from that row.
        var last = rows[0];
        Dialog(() => CellClick(Grid(page), 0, 0), d =>
        {
            // The dialog title has two spaces on each side of the dash. Its labels include the
            // balance in Draw.Money form and the exchanges joined by comma and space.
            Assert.Equal("CF Margin  -  " + S(last, "username"), d.Text);
            var texts = Ui.All<Label>(d).Select(l => l.Text).ToList();
            Assert.Contains(Draw.Money(D(last, "balance")), texts);
            Assert.Contains(string.Join(", ", Arr(last, "exchanges").Select(e => e.GetString())), texts);
        });
    });

    // ------------------------------------------------------------------ 15. Profit & Loss
    [Fact]
    public void ProfitAndLossShowsTotalAndUsersReloadsOnPickAndAutoRefresh() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        var page = Page<ProfitLossPage>(main, "Profit & Loss");
        var grid = Grid(page);
        var user = Combo(page, 0);
        // Row 0 is the TOTAL row, so a loaded grid has more than one row.
        Assert.True(Ui.Until(() => grid.Rows.Count > 1 && user.Items.Count > 1 && !Busy(page)));
        var answer = Admin("api/admin/reports/client-pl?period=This%20Week");
        // Realised P/L keyed by username. A user with no row is expected to show zero.
        var realised = Arr(answer, "rows").ToDictionary(r => S(r, "username"), r => D(r, "realized_pl"));
        var shown = Rows(page);
        Assert.Equal("TOTAL", shown[0][0]);
        Assert.Equal(Arr(answer, "users").Select(u => S(u, "label")).OrderBy(u => u), shown.Skip(1).Select(r => r[0]).OrderBy(u => u));
        // Amounts within 0.005 of a whole number show with no decimals. For example, 1500.004
        // reads "1,500" and 1500.25 reads "1,500.25".
        string Amount(double v) => Math.Abs(v - Math.Round(v)) < 0.005 ? Math.Round(v).ToString("N0", In) : v.ToString("N2", In);
        Assert.All(shown.Skip(1), r => Assert.Equal(Amount(realised.GetValueOrDefault(r[0])), r[1]));
        Assert.Equal(Amount(realised.Values.Sum()), shown[0][1]);
        var m2m = Arr(answer, "rows").Where(r => D(r, "mtm_pl") != 0).Select(r => S(r, "username")).ToList();
        Assert.NotEmpty(m2m);
        // Column 2 must not read "0" for any user whose API mark-to-market is non-zero.
        Assert.All(shown.Where(r => m2m.Contains(r[0])), r => Assert.NotEqual("0", r[2]));

        // The box is focused and the focus confirmed before the pick, and the reload is only
        // checked after that.
        user.Focus();
        Assert.True(Ui.Until(() => user.Focused));
        Pick(user, "CLIENT1");
        // Picking a user reloads to just TOTAL and that user.
        Assert.True(Ui.Until(() => grid.Rows.Count == 2 && !Busy(page)));
        Assert.Equal(["TOTAL", "CLIENT1"], Col(page, 0));

        // A reload replaces the grid rows, so a row that was held clears its DataGridView once it
        // is gone. Turning the toggle on reloads once at once and again within 8 seconds.
        var before = grid.Rows[1];
        Ui.Find<ToggleSwitch>(page).Checked = true;
        Assert.True(Ui.Until(() => before.DataGridView == null));
        before = grid.Rows[1];
        Assert.True(Ui.Until(() => before.DataGridView == null, 8000), "auto refresh did not reload");

        using var client = Open("CLIENT1", "client123");
        var own = Page<ProfitLossPage>(client, "Profit & Loss");
        Assert.True(Ui.Until(() => Grid(own).Rows.Count > 1 && !Busy(own)));
        Assert.Equal(["TOTAL", "CLIENT1"], Col(own, 0));
    });

    // ------------------------------------------------------------------ 16. Intraday History
    [Fact]
    public void IntradayHistoryShowsCandlesPerPeriodAndOpensTheChart() => Ui.Run(() =>
    {
        // Steps back to the most recent weekday before today.
        var day = Today.AddDays(-1);
        while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) day = day.AddDays(-1);
        foreach (var (who, password) in new[] { ("ADMIN", "admin123"), ("CLIENT1", "client123") })
        {
            using var main = Open(who, password);
            var page = Page<IntradayHistoryPage>(main, "Intraday History");
            ComboBox exchange = Combo(page, 0), period = Combo(page, 1), symbol = Combo(page, 2);
            Pick(exchange, "MCX");
            // The symbol box is enabled only after the exchange's symbols load.
            Assert.True(Ui.Until(() => symbol.Enabled));
            // Symbols are distinct and sorted ignoring case, after one leading entry.
            Assert.Equal(Arr(Api(who, password, "api/market/live?category=MCX"), "data").Select(q => S(q, "symbol")).Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase),
                symbol.Items.Cast<string>().Skip(1));
            Pick(symbol, "GOLD");
            Pick(period, "15 Minute");
            Date(page, 0).Value = day;
            Press(page, "SEARCH");
            // Keeps candles whose ISO time begins with the chosen day.
            var candles = Arr(Api(who, password, "api/market/chart/GOLD?exchange=MCX&interval=15minute"), "candles")
                .Where(c => S(c, "time").StartsWith(Day(day))).ToList();
            // Column 1 shows 24-hour time, so it is converted to 12-hour form to compare with
            // Shown. Column 2 is the open price in Draw.Money form.
            Assert.Equal(candles.Select(c => Shown(S(c, "time")) + " " + Draw.Money(D(c, "open"))),
                Rows(page).Select(r => DateTime.ParseExact(r[1], "dd/MM/yyyy HH:mm:ss", In).ToString("dd/MM/yyyy hh:mm:ss tt", In) + " " + r[2]));
            if (who != "ADMIN") continue;

            Pick(period, "Day");
            Press(page, "SEARCH");
            // ISO date strings sort like dates, so an ordinal compare with the next day keeps
            // every day candle up to the chosen one.
            var days = Arr(Api(who, password, "api/market/chart/GOLD?exchange=MCX&interval=day"), "candles")
                .Where(c => string.CompareOrdinal(S(c, "time"), Day(day.AddDays(1))) < 0).ToList();
            Assert.Equal(days.Select(c => S(c, "time").Substring(0, 10)), Col(page, 1).Select(t => DateTime.ParseExact(t, "dd/MM/yyyy", In).ToString("yyyy-MM-dd", In)));
            // Clicking row 2 opens the candle chart focused on index 2 and holding every listed
            // candle.
            Dialog(() => CellClick(Grid(page), 0, 2), d =>
            {
                Assert.IsType<CandleChartForm>(d);
                Assert.Equal(2, Field<int>(d, "_focus"));
                Assert.Equal(days.Count, Field<IReadOnlyList<Candle>>(d, "_candles").Count);
            });

            Pick(period, "1 Minute");
            Date(page, 0).Value = Today.AddDays(-40);
            Press(page, "SEARCH");
            // A one-minute search 40 days back finds no data. The status starts with this message
            // and the grid stays empty.
            Assert.StartsWith($"No data for {Today.AddDays(-40):dd/MM/yyyy}. Data is available from ", Status(page));
            Assert.Equal(0, Grid(page).Rows.Count);
        }
    });

    // ------------------------------------------------------------------ 17. Rejection Log
    [Fact]
    public void RejectionLogShowsTodayThenFiltersTheRange() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        var page = Page<RejectionLogPage>(main, "Rejection Log");
        // The page loads today's rows on open, and "record(s)" in the status marks the end of that
        // load.
        Assert.True(Ui.Until(() => Status(page).Contains("record(s)")));
        List<string> Lines(string q) => Arr(Admin("api/admin/reports/rejection-logs?" + q), "rows")
            .Select(r => S(r, "username") + " " + S(r, "symbol") + " " + S(r, "reason")).ToList();
        // Grid columns 2, 3 and 1 are username, symbol and reason.
        List<string> Shown() => Rows(page).Select(r => r[2] + " " + r[3] + " " + r[1]).ToList();
        Assert.Equal(Lines($"period={Day(Today)}%20To%20{Day(Today)}"), Shown());

        string range = $"period={Day(Today.AddDays(-14))}%20To%20{Day(Today)}";
        Date(page, 0).Value = Today.AddDays(-14);
        Press(page);
        var all = Lines(range);
        // At least three rows are needed so the filtered list below can differ.
        Assert.True(all.Count >= 3);
        Assert.Equal(all, Shown());
        Pick(Combo(page, 0), "CLIENT1");
        Pick(Combo(page, 1), "MCX");
        // The script is typed in lower case, but the expected rows come from the upper-case name.
        Combo(page, 2).Text = "naturalgas";
        Press(page);
        var one = Lines(range + $"&user_id={IdOf("CLIENT1")}&exchange=MCX&script=NATURALGAS");
        Assert.NotEmpty(one);
        Assert.Equal(one, Shown());

        Ui.Button(page, "CLEAR").PerformClick();
        // After CLEAR the start date is set again, and the result must equal the unfiltered range.
        Date(page, 0).Value = Today.AddDays(-14);
        Press(page);
        Assert.Equal(all, Shown());
    });

    // ------------------------------------------------------------------ 18. Login History
    [Fact]
    public void LoginHistoryListsThirtyDaysPerUserAndSearchFilters() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        var page = Page<LoginHistoryPage>(main, "Login History");
        var user = Combo(page, 0);
        Assert.True(Ui.Until(() => user.Items.Count > 1));
        Press(page);
        var rows = Arr(Admin("api/admin/login-history?period=Last%2030%20Days"), "rows");
        Assert.Equal(rows.Count - 1, Grid(page).Rows.Count); // the look-up above signed in once more
        var istToday = DateTime.UtcNow.AddHours(5.5).Date;   // the page shows India Standard Time
        // Opening the main form as ADMIN leaves a row for today, which must be on the page.
        Assert.Contains(Rows(page), r => r[0] == "ADMIN" && r[3].StartsWith(istToday.ToString("dd/MM/yyyy", In)));

        long client1 = IdOf("CLIENT1"); // a sign-in from this machine beside the seed's
        Pick(user, "CLIENT1");
        Press(page);
        var mine = Arr(Admin($"api/admin/login-history?period=Last%2030%20Days&user_id={client1}"), "rows");
        // The sign-in done by IdOf happens before this View, so both counts include it.
        Assert.Equal(mine.Count, Grid(page).Rows.Count);
        Assert.All(Rows(page), r => Assert.Equal("CLIENT1", r[0]));

        int loaded = Grid(page).Rows.Count;
        // The search box filters the loaded rows by the IP address in column 6. The status then
        // reports the shown count out of all loaded rows.
        Ui.Find<TextBox>(page).Text = "203.0.113";
        Assert.All(Rows(page), r => Assert.StartsWith("203.0.113.", r[6]));
        Assert.True(Grid(page).Rows.Count < loaded);
        Assert.Contains($"of {loaded} record(s)", Status(page));

        // A user agent with a non-empty part after "|" counts as Android. One with no "|", or
        // nothing after it, counts as Desktop.
        Assert.Equal(["Android", "Desktop", "Desktop"], new[] { "RensaVio/1.0|a1b2c3", "RensaVio/1.0.0.5", "RensaVio/1.0|" }.Select(LoginHistoryData.LoginType));
    });
}
