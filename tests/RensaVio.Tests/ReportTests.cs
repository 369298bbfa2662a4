/*
 * UI tests that open each report page of the main form as the ADMIN user and compare what its
 * grids and labels show with the JSON the same server returns through a separate ApiClient. The
 * helpers find a filter field by the label on its row, press a button and pump until no label
 * shows a busy status, and read grids back as string arrays through Ui. Tests that write settings,
 * margins or bans first read the server values and write them back in a finally block, so later
 * tests start from the same data. Each test body runs inside Ui.Run, and the "UI" collection keeps
 * xUnit from running these tests in parallel with others in that collection.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using RensaVio.Forms;
using RensaVio.Services;

namespace RensaVio.Tests;

/// <summary>The Report pages (User Wise Position … Script Buffer Limit) against the stand-in.</summary>
[Collection("UI")]
public sealed class ReportTests
{
    /// <summary>
    /// Every parse and format below uses the invariant culture, so separators do not depend on the
    /// machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// DateTime.Today has a zero time, so this is midnight 30 days back; it is used as the From
    /// date and to filter API trades by created date.
    /// </summary>
    private static readonly DateTime Month = DateTime.Today.AddDays(-30);
    /// <summary>
    /// Period queries are built as "yyyy-MM-dd To yyyy-MM-dd" from this.
    /// </summary>
    private static string Day(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// N2 adds group separators, e.g. 1234.5 gives "1,234.50"; F2 below gives "1234.50" without
    /// them.
    /// </summary>
    private static string N2(double v) => v.ToString("N2", Inv);
    private static string F2(double v) => v.ToString("0.00", Inv);

    /// <summary>
    /// Each call signs in again and creates a new client carrying that token; tests dispose it with
    /// using.
    /// </summary>
    private static ApiClient Api() => new(Ui.Server) { Token = Ui.SignIn("ADMIN", "admin123").Token };

    private static JsonElement Get(ApiClient api, string path)
    {
        // Task.Run lets the async call continue on the thread pool instead of trying to resume on
        // the calling thread, which .Result keeps blocked.
        using var doc = Task.Run(() => api.GetJsonAsync(path)).Result;
        // Clone keeps the element usable after the using disposes the document at the end of this
        // method.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Report rows sit under "rows", while trade lists use "trades" and market lists use "data"; a
    /// missing property throws.
    /// </summary>
    private static List<JsonElement> Rows(JsonElement root, string name = "rows") => root.GetProperty(name).EnumerateArray().ToList();
    /// <summary>
    /// ToString returns strings without quotes and other kinds as their text, so numbers can be
    /// compared as the server wrote them.
    /// </summary>
    private static string S(JsonElement e, string name) => e.GetProperty(name).ToString();
    /// <summary>
    /// GetDouble throws on null or string values, which is why Deal checks ValueKind before calling
    /// this.
    /// </summary>
    private static double D(JsonElement e, string name) => e.GetProperty(name).GetDouble();

    private static MainForm Open() => Ui.OpenMain("ADMIN", "admin123");

    /// <summary>
    /// The leading "|" in assertions such as "|Export failed: " anchors a message to the start of a
    /// label other than the first one.
    /// </summary>
    private static string Text(Control page) => string.Join("|", Ui.All<Label>(page).Select(l => l.Text));

    /// <summary>
    /// The page counts as busy while any label shows one of these three status texts.
    /// </summary>
    private static bool Idle(Control page) => !System.Text.RegularExpressions.Regex.IsMatch(Text(page), "Loading…|Saving…|Building bill…");

    /// <summary>Clicks the visible button and pumps until the page's status says it is done.</summary>
    private static void Press(Control page, string button)
    {
        // Only visible buttons are matched, so a hidden button with the same text is skipped;
        // First throws if none matches.
        Ui.All<Button>(page).First(b => b.Text == button && b.Visible).PerformClick();
        // On timeout, the failure message is the page's label text.
        Assert.True(Ui.Until(() => Idle(page)), Text(page));
        // Pumps 100 ms more after the status goes idle, so handlers queued after the status change
        // can still run.
        Ui.Pump(100);
    }

    /// <summary>The filter field on the same row as its label.</summary>
    private static T Field<T>(Control page, string label) where T : Control
    {
        // The label text must match exactly, including its trailing " :".
        var l = Ui.Find<Label>(page, x => x.Text == label);
        // The field is another control with the same parent and the same Top as the label, so this
        // depends on the row layout.
        return Ui.Find<T>(page, c => c != l && c.Parent == l.Parent && c.Top == l.Top);
    }

    private static ComboBox Pick(ComboBox box, string item)
    {
        // Items are matched by ToString, so objects such as UserOption can be picked by their
        // display text; First throws if the item is absent.
        box.SelectedItem = box.Items.Cast<object>().First(i => i.ToString() == item);
        return box;
    }

    /// <summary>
    /// Calls the protected OnCellClick by reflection, raising CellClick as a user click on (col,
    /// row) would; column 0 is the default.
    /// </summary>
    private static void Tick(DataGridView grid, int row, int col = 0) =>
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(grid, [new DataGridViewCellEventArgs(col, row)]);

    /// <summary>Answers the next new form: the Save dialog with <paramref name="path"/>, anything else is closed (caption kept).</summary>
    private static List<string> Answer(string? path, Action open) =>
        Ui.NextDialog(open, path == null ? null : d => Ui.SaveAs(d, path));

    /// <summary>Empties the grid and turns Auto Refresh on: the page must reload the rows by itself.</summary>
    private static void AutoRefreshReloads(Control page, DataGridView grid, int rows)
    {
        // Clearing first means that only a reload done by the page itself can bring the count
        // back.
        grid.Rows.Clear();
        var auto = Ui.Find<RensaVio.UI.ToggleSwitch>(page);
        // The first click turns Auto Refresh on; the click after the wait turns it off, so
        // background reloads do not run for the rest of the test.
        Ui.Click(auto);
        Assert.True(Ui.Until(() => grid.Rows.Count == rows));
        Ui.Click(auto);
    }

    /// <summary>
    /// The "N" Guid format gives 32 hex digits, so parallel runs never share a file name.
    /// </summary>
    private static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), $"rensavio-report-{Guid.NewGuid():N}.{ext}");

    [Fact]
    public void UserWisePositionKeepsAnAppliedAdvanceFilterThroughReloadsUntilClear() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        main.PreviewUserWisePosition();
        var page = Ui.Find<UserWisePositionPage>(main);
        var grid = Ui.Find<DataGridView>(page);
        var open = Rows(Get(api, "api/trade/all-positions"));
        // Position ages sorted ascending, so the middle element works as a cut; e.g. days
        // [1,3,5,7] give cut = days[2] = 5 and kept = 2.
        var days = open.Select(r => r.GetProperty("days").GetInt32()).OrderBy(d => d).ToList();
        int cut = days[days.Count / 2], kept = days.Count(d => d >= cut);
        // The data must let the filter drop some rows and keep at least one, or the test would
        // prove nothing.
        Assert.InRange(kept, 1, days.Count - 1);

        var numbers = Ui.All<NumericUpDown>(page).ToList();   // P/L %, Posi Days
        numbers[0].Value = 0;
        numbers[1].Value = cut;
        Ui.Button(page, "Apply").PerformClick();              // on a page not loaded yet
        Assert.True(Ui.Until(() => Idle(page) && grid.Rows.Count == kept), $"{grid.Rows.Count} rows, {kept} wanted");
        // Column 1 holds the position days.
        Assert.All(Ui.Rows(grid), r => Assert.True(int.Parse(r[1], Inv) >= cut));

        // A reload must not drop the applied filter.
        Press(page, "VIEW");                                   // the same load the 8-second refresh runs
        Ui.Pump(300);
        Assert.Equal(kept, grid.Rows.Count);

        Ui.Button(page, "Clear").PerformClick();
        // Rows are compared as sorted "user|symbol expiry|qty" strings, so grid order does not
        // matter.
        var all = open.Select(r => $"{S(r, "username")}|{S(r, "symbol")} {S(r, "expiry_label")}|{S(r, "qty")}").OrderBy(x => x);
        Assert.Equal(all, Ui.Rows(grid).Select(r => $"{r[2]}|{r[5]}|{r[7]}").OrderBy(x => x));
    });

    [Fact]
    public void ManageTradesFiltersGoLiveNarrowShowColumnsAndExportHtml() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        main.PreviewManageTrades();
        var page = Ui.Find<ManageTradesPage>(main);
        var grid = Ui.Find<DataGridView>(page);
        Field<DateTimePicker>(page, "From :").Value = Month;
        Pick(Field<ComboBox>(page, "Status :"), "Executed");
        Pick(Field<ComboBox>(page, "BuySell Type :"), "Sell");
        // The list is fetched for any period and then narrowed on the client to SELL trades
        // created on or after Month, which matches the page filters set above.
        var sells = Rows(Get(api, "api/trade/admin-list?limit=5000&period=Any&status=executed"), "trades")
            .Where(t => S(t, "trade_type") == "SELL" && DateTime.Parse(S(t, "created_raw"), Inv).Date >= Month).ToList();
        // Key normalises both sides: qty "5.00" and "5" both give "5", and price "1,234.5" loses
        // its comma and gives "1234.50".
        string Key(string user, string qty, string price) => $"{user}|{double.Parse(qty, Inv):0.##}|{double.Parse(price.Replace(",", ""), Inv):0.00}";
        var wanted = sells.Select(t => Key(S(t, "username"), S(t, "qty"), S(t, "price"))).OrderBy(x => x).ToList();
        Press(page, "VIEW");
        Assert.Equal(wanted, Ui.Rows(grid).Select(r => Key(r[0], r[3], r[4])).OrderBy(x => x));
        Assert.All(Ui.Rows(grid), r => Assert.Equal("SELL", r[2]));

        // Live re-reads every 8 seconds.
        var live = Field<Control>(page, "Live :");
        // Turns Live on, empties the grid, and waits up to 15000 ms, longer than the 8-second
        // interval; the second click turns Live off.
        Ui.Click(live);
        grid.Rows.Clear();
        Assert.True(Ui.Until(() => grid.Rows.Count == wanted.Count, 15000));
        Ui.Click(live);

        // Advance Filter: closing trades (with a deal) of at least the P/L, over the minutes.
        Field<NumericUpDown>(page, "Duration (M) :").Value = 0;
        Field<NumericUpDown>(page, "P/L :").Value = 0;
        Ui.Button(page, "Apply").PerformClick();
        // With both limits at 0, only trades whose deals value is a number, meaning closing
        // trades, are expected to stay.
        Assert.Equal(sells.Count(t => t.GetProperty("deals").ValueKind == JsonValueKind.Number), grid.Rows.Count);
        // Column 6 shows "—" for a trade without a deal.
        Assert.All(Ui.Rows(grid), r => Assert.NotEqual("—", r[6]));
        Ui.Button(page, "Clear").PerformClick();
        Assert.Equal(wanted.Count, grid.Rows.Count);

        Ui.Find<CheckBox>(page, c => c.Text == "IP Address").Checked = true;
        // Ticking the IP Address box must show column 13.
        Assert.True(grid.Columns[13].Visible);
        var html = TempFile("html");
        // The first picture box is the HTML export; Answer fills the Save dialog with the temp
        // path.
        Answer(html, () => Ui.Click(Ui.All<PictureBox>(page).First()));
        var text = File.ReadAllText(html);
        Assert.Contains("<th>IP Address</th>", text);
        Assert.DoesNotContain("<th>DeviceId</th>", text);
        // Splitting on "<tr>" gives one more piece than there are rows, and the expected count is
        // one header row plus one row per grid row.
        Assert.Equal(grid.Rows.Count + 1, text.Split(["<tr>"], StringSplitOptions.None).Length - 1);
        // The first expected sell's IP must appear as a cell, which needs at least one sell in the
        // data.
        Assert.Contains($"<td>{sells[0].GetProperty("ip_address").GetString()}</td>", text);
    });

    [Fact]
    public void TradeAccountShowsEachUsersLedgerAndAutoRefreshReloads() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        main.PreviewTradeAccount();
        var page = Ui.Find<TradeAccountPage>(main);
        var grid = Ui.Find<DataGridView>(page);
        Press(page, "VIEW");
        // Uri.EscapeDataString encodes the spaces around "To" as %20.
        var rows = Rows(Get(api, "api/admin/reports/client-pl?period=" + Uri.EscapeDataString($"2020-01-01 To {Day(DateTime.Today)}")));
        // Keyed by username in column 0; ToDictionary throws if a username repeats.
        var shown = Ui.Rows(grid).ToDictionary(r => r[0]);
        Assert.Equal(rows.Count, shown.Count);
        foreach (var r in rows)
        {
            var g = shown[S(r, "username")];
            // Balance is credit plus realised P/L, e.g. 1000 + 250 = 1250.
            double credit = D(r, "coin_balance"), balance = credit + D(r, "realized_pl");
            // Columns 2, 3, 4 and 7 hold P/L, brokerage, balance and credit in N2 form.
            Assert.Equal(new[] { N2(D(r, "pl")), N2(D(r, "brk")), N2(balance), N2(credit) }, new[] { g[2], g[3], g[4], g[7] });
            // double.Parse with a format provider allows thousands separators, so N2 text such as
            // "1,250.00" parses.
            double m2m = double.Parse(g[5], Inv), equity = double.Parse(g[8], Inv);
            // Equity must equal balance plus M2M to 2 decimal places.
            Assert.Equal(balance + m2m, equity, 2);
            // A nonzero M2M is required only when the server's MTM exceeds 1 in size, so tiny
            // values may round to zero.
            if (Math.Abs(D(r, "mtm_pl")) > 1) Assert.NotEqual(0d, m2m);
        }

        AutoRefreshReloads(page, grid, rows.Count);
    });

    [Fact]
    public void SettlementSplitsProfitAndLossWithOpeningAndExportsWhatItShows() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        main.PreviewSettlement();
        var page = Ui.Find<SettlementPage>(main);
        var grids = Ui.All<DataGridView>(page).ToList();
        var icons = Ui.All<PictureBox>(page).ToList();
        // The period starts at the page's own default From date, so the query matches what VIEW
        // loads.
        var from = Field<DateTimePicker>(page, "From :").Value;
        var period = Uri.EscapeDataString($"{Day(from)} To {Day(DateTime.Today)}");
        // Check presses VIEW, fetches the settlement with the given opening flag, compares each
        // side's grid and totals line, and returns the summed P/L of both sides.
        double Check(string opening)
        {
            Press(page, "VIEW");
            var answer = Get(api, $"api/admin/reports/settlement?period={period}&with_opening={opening}");
            foreach (var (side, grid) in new[] { ("profit", grids[0]), ("loss", grids[1]) })
            {
                var want = Rows(answer.GetProperty(side)).Select(r => new[] { S(r, "username"), N2(D(r, "pl")), N2(D(r, "brk")), N2(D(r, "total")) });
                Assert.Equal(want, Ui.Rows(grid));
                var t = answer.GetProperty(side).GetProperty("totals");
                // The totals line sits in a label with four spaces between values and is checked
                // only when that side has rows.
                if (grid.Rows.Count > 0) Assert.Contains($"{N2(D(t, "pl"))}    {N2(D(t, "brk"))}    {N2(D(t, "total"))}", Text(page));
            }
            return Rows(answer.GetProperty("profit")).Concat(Rows(answer.GetProperty("loss"))).Sum(r => D(r, "pl"));
        }
        var without = Check("0");
        Ui.Find<RadioButton>(page, r => r.Text == "With").Checked = true;
        // Including the opening must change the P/L sum, which needs data whose opening is
        // nonzero.
        Assert.NotEqual(without, Check("1"));

        var csv = TempFile("csv");
        Answer(csv, () => Ui.Click(icons[1]));
        var lines = File.ReadAllLines(csv);
        // A leading byte-order mark, if written, is trimmed before comparing the header.
        Assert.Equal("Side,Username,P/L,Brk,Total", lines[0].TrimStart('\uFEFF'));
        // One header line, one line per row, and one total line per non-empty side; e.g. 3 profit
        // rows and 0 loss rows give 1 + 3 + 0 + 1 + 0 = 5.
        Assert.Equal(1 + grids[0].Rows.Count + grids[1].Rows.Count + (grids[0].Rows.Count > 0 ? 1 : 0) + (grids[1].Rows.Count > 0 ? 1 : 0), lines.Length);
        Assert.Contains(lines, l => l.StartsWith("Profit,Total,"));
        // Exporting the PDF with a .pdf path is expected to end in the failure message.
        Answer(Path.ChangeExtension(csv, ".pdf"), () => Ui.Click(icons[0]));
        Assert.Contains("|Export failed: ", Text(page));

        Press(page, "CLEAR");
        // No Answer wrapper is used here because after CLEAR no Save dialog is expected, only the
        // message.
        Ui.Click(icons[1]);
        Assert.Contains("|Nothing to export. Press View first.", Text(page));
    });

    [Fact]
    public void AccountSummaryListsTheLedgerWithCategoryBoxesAndOpening() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        main.PreviewAccountSummary();
        var page = Ui.Find<AccountSummaryPage>(main);
        var grid = Ui.Find<DataGridView>(page);
        var user = Field<ComboBox>(page, "Username :");
        // The username list fills asynchronously, so the test waits for CLIENT1 to appear.
        Assert.True(Ui.Until(() => user.Items.Cast<object>().Any(i => i.ToString() == "CLIENT1")));
        // The UserOption's Id is the user_id the API query needs.
        var id = ((UserOption)Pick(user, "CLIENT1").SelectedItem!).Id;
        Field<DateTimePicker>(page, "From :").Value = Month;
        Press(page, "VIEW");
        var answer = Get(api, $"api/admin/reports/account-summary?period={Uri.EscapeDataString($"{Day(Month)} To {Day(DateTime.Today)}")}&user_id={id}");
        var ledger = Rows(answer);
        double opening = D(answer, "opening");
        // A nonzero opening makes the Opening row checkable.
        Assert.NotEqual(0, opening);
        // "0.##" drops trailing zeros, e.g. 12.50 gives "12.5" and 0 gives "0".
        string M(double v) => v.ToString("0.##", Inv);
        // The Opening row leaves the debit and credit columns empty and shows the opening in the
        // closing column.
        var want = new[] { $"Opening|||{M(opening)}" }.Concat(ledger.Select(r => $"{S(r, "type")}|{M(D(r, "debit"))}|{M(D(r, "credit"))}|{M(D(r, "closing"))}"));
        Assert.Equal(want, Ui.Rows(grid).Select(r => $"{r[4]}|{r[5]}|{r[6]}|{r[7]}"));
        // Rows after the opening must show CLIENT1 and the Client role.
        Assert.All(Ui.Rows(grid).Skip(1), r => Assert.Equal("CLIENT1|Client", $"{r[2]}|{r[3]}"));

        // The checkboxes act on the loaded rows without another VIEW; clearing Brk removes
        // brokerage rows and keeps the opening row.
        Ui.Find<CheckBox>(page, c => c.Text == "Brk").Checked = false;
        Assert.Equal(1 + ledger.Count(r => S(r, "category") != "brokerage"), grid.Rows.Count);
        Ui.Find<CheckBox>(page, c => c.Text == "With Opening").Checked = false;
        Assert.Equal(ledger.Count(r => S(r, "category") != "brokerage"), grid.Rows.Count);
        Assert.DoesNotContain(Ui.Rows(grid), r => r[4] == "Opening");
    });

    [Fact]
    public void BillGenerateListsOpenPositionsAndItsPdfEndsInThePrinterMessage() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        main.PreviewBillGenerate();
        var page = Ui.Find<BillGeneratePage>(main);
        var grid = Ui.Find<DataGridView>(page);
        var pdf = Ui.All<PictureBox>(page).First();
        // The Filter tab is found as the panel with a hand cursor.
        Ui.Click(Ui.Find<Panel>(page, p => p.Cursor == Cursors.Hand));   // the Filter tab
        var user = Field<ComboBox>(page, "Username :");
        // Waits until the username list holds more than one entry.
        Assert.True(Ui.Until(() => user.Items.Count > 1));
        // Exporting before a user is chosen must only show the prompt.
        Ui.Click(pdf);
        Assert.Contains("|Select one user, then export the bill.", Text(page));

        var id = ((UserOption)Pick(user, "CLIENT1").SelectedItem!).Id;
        Press(page, "VIEW");
        var open = Rows(Get(api, $"api/admin/reports/open-positions?user_id={id}"));
        // Net quantity is buy minus sell, e.g. 10 - 4 gives "6.00"; grid columns 2, 3 and 10 hold
        // exchange, script and net quantity.
        Assert.Equal(open.Select(r => $"{S(r, "exchange")}|{S(r, "symbol")} {S(r, "expiry_label")}|{D(r, "buy_qty") - D(r, "sell_qty"):0.00}").OrderBy(x => x),
            Ui.Rows(grid).Select(r => $"{r[2]}|{r[3]}|{r[10]}").OrderBy(x => x));

        Answer(TempFile("pdf"), () => Ui.Click(pdf));
        // Until is used because the bill is built in the background before the export result
        // shows.
        Assert.True(Ui.Until(() => Text(page).Contains("|Export failed: ")), Text(page));
    });

    [Fact]
    public void OpenPositionPercentSumsAnExchangesPositions() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        main.PreviewOpenPositionPct();
        var page = Ui.Find<OpenPositionPctPage>(main);
        var grid = Ui.Find<DataGridView>(page);
        Pick(Field<ComboBox>(page, "Exchange :"), "MCX");
        Press(page, "Apply");
        var open = Rows(Get(api, "api/admin/reports/open-positions?exchange=MCX"));
        var bySymbol = open.GroupBy(r => $"{S(r, "symbol")} {S(r, "expiry_label")}").ToList();
        // Buys is the total buy quantity of all MCX positions, the base of each percentage.
        double buys = open.Sum(r => D(r, "buy_qty"));
        Assert.Equal(bySymbol.Count, grid.Rows.Count);
        foreach (var g in bySymbol)
        {
            var row = Ui.Rows(grid).Single(r => r[3] == g.Key);
            // Percent is the group's buys over all buys times 100, e.g. 30 of 120 gives "25.00".
            Assert.Equal(new[] { "MCX", F2(g.Sum(r => D(r, "buy_qty"))), F2(g.Sum(r => D(r, "buy_qty")) / buys * 100), F2(g.Sum(r => D(r, "sell_qty"))) },
                new[] { row[2], row[4], row[5], row[7] });
        }
        Assert.Contains("Total P/L : ", Text(page));
    });

    [Fact]
    public void WeeklyAdminShowsTheAdminShareOfTheWeekAndAutoRefreshes() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        main.PreviewWeeklyAdmin();
        var page = Ui.Find<WeeklyAdminPage>(main);
        var grid = Ui.Find<DataGridView>(page);
        Press(page, "VIEW");
        var rows = Rows(Get(api, "api/admin/reports/weekly?period=This%20Week"));
        // Columns 0, 3, 5, 8 and 11 hold username, admin %, realised P/L, brokerage and admin
        // brokerage.
        Assert.Equal(rows.Select(r => new[] { S(r, "username"), F2(D(r, "admin_pct")), F2(D(r, "realized_pl")), F2(D(r, "brk")), F2(D(r, "admin_brokerage")) }),
            Ui.Rows(grid).Select(r => new[] { r[0], r[3], r[5], r[8], r[11] }));

        AutoRefreshReloads(page, grid, rows.Count);

        using var odd = JsonDocument.Parse("{\"rows\":[{\"user_id\":\"3\",\"username\":\"a\"},{\"user_id\":null,\"username\":\"b\"}]}");
        // Parse must accept user_id as a string or null, and it is expected to upper-case
        // usernames.
        Assert.Equal(["A", "B"], WeeklyAdminData.Parse(odd.RootElement, new Dictionary<long, double>()).Select(r => r.Username));
    });

    [Fact]
    public void TradeMarginUpdateSavesTheChosenTypeForTickedRowsAndUpdatesAllUsers() => Ui.Run(() =>
    {
        using var api = Api();
        // The admin's own id comes first, then every listed user; Distinct drops the admin if
        // listed again.
        var ids = new[] { Ui.SignIn("ADMIN", "admin123").UserId }.Concat(Rows(Get(api, "api/admin/reports/user-list?scope=all")).Select(r => r.GetProperty("id").GetInt64())).Distinct().ToList();
        JsonElement Detail(long id) => Get(api, $"api/user/{id}").GetProperty("user").GetProperty("detail_settings");
        // Each user's detail_settings are kept so that finally can put the margin keys back.
        var saved = ids.ToDictionary(id => id, id => Detail(id));
        try
        {
            using var main = Open();
            main.PreviewTradeMargin();
            var page = Ui.Find<TradeMarginPage>(main);
            var grid = Ui.Find<DataGridView>(page);
            // Waits for the first load before changing the exchange filter.
            Assert.True(Ui.Until(() => Idle(page) && grid.Rows.Count > 0));
            Pick(Field<ComboBox>(page, "Exchange :"), "MCX");
            Press(page, "Apply");
            // Scripts are expected in case-insensitive symbol order.
            var scripts = Rows(Get(api, "api/market/live?category=MCX"), "data").Select(r => S(r, "symbol")).OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(scripts, Ui.Rows(grid).Select(r => r[2]));

            // Row 1's margin is kept to prove that an unticked row is left unchanged.
            var other = Ui.Rows(grid)[1][5];
            Tick(grid, 0);
            var type = Pick(Field<ComboBox>(page, "Margin Type :"), "Amount");
            Field<TextBox>(page, "Trade Margin :").Text = "7";
            Press(page, "Update");
            Assert.Contains("|Trade margin updated.", Text(page));
            Press(page, "Apply");
            // Row 0 must show the new 7.00; row 1 keeps its value, and the test expects it without
            // a % suffix now that the type is Amount.
            Assert.Equal(new[] { "7.00", other.TrimEnd('%') }, new[] { Ui.Rows(grid)[0][5], Ui.Rows(grid)[1][5] });
            Assert.Equal("Amount", type.SelectedItem);
            // ids[0] is the signed-in admin, whose stored settings are checked.
            var tm = Detail(ids[0]).GetProperty("trade_margin_settings");
            Assert.Equal("Amount", S(tm, "type"));
            // The values map is keyed by script id, so the id is looked up from the symbol shown
            // in row 0.
            var id = S(Rows(Get(api, "api/market/live?category=MCX"), "data").First(r => S(r, "symbol") == Ui.Rows(grid)[0][2]), "id");
            Assert.Equal("7", S(tm.GetProperty("values"), id));

            Press(page, "Update to All Users");
            Assert.Contains($"|Updated for {ids.Count} user(s).", Text(page));
            // After the update to all users, every collected user must hold "7" for that script.
            Assert.All(ids, u => Assert.Equal("7", S(Detail(u).GetProperty("trade_margin_settings").GetProperty("values"), id)));
        }
        finally
        {
            foreach (var (id, d) in saved)
            {
                // Only the two margin keys are written back; a key that was absent is sent as
                // null.
                var back = new Dictionary<string, JsonElement?>();
                foreach (var k in new[] { "trade_margin_settings", "trade_margin_extra" })
                    back[k] = d.TryGetProperty(k, out var v) ? v : null;
                Task.Run(() => api.PutJsonAsync($"api/user/{id}", new { detail_settings = back })).Result.Dispose();
            }
        }
    });

    [Fact]
    public void ScriptMasterSearchesSavesAttributeBanAndDelayThatSurviveAReload() => Ui.Run(() =>
    {
        using var api = Api();
        // The setting value and the NASDAQ script's ban flag are read first so that finally can
        // restore both.
        var setting = Get(api, "api/settings/script_master").GetProperty("value");
        // Single requires the "NAS" search to match exactly one script.
        var nasdaq = Rows(Get(api, "api/market/live?category=OTHERS&search=NAS"), "data").Single();
        try
        {
            using var main = Open();
            main.PreviewScriptMaster();
            var page = Ui.Find<ScriptMasterPage>(main);
            var grid = Ui.Find<DataGridView>(page);
            Assert.True(Ui.Until(() => Idle(page) && grid.Rows.Count > 1));
            // A lower-case search term checks that the search ignores case.
            Field<TextBox>(page, "Search :").Text = "nas";
            Press(page, "View");
            Assert.Equal(new[] { S(nasdaq, "symbol") }, Ui.Rows(grid).Select(r => r[2]));

            Tick(grid, 0);
            // The trade attribute combo is found as the one that offers "Close".
            Pick(Ui.Find<ComboBox>(page, c => c.Items.Contains("Close")), "Close");
            Ui.Find<RadioButton>(page, r => r.Text == "No").Checked = true;
            Press(page, "Save");
            Assert.Contains("|Trade attribute saved.", Text(page));
            Field<TextBox>(page, "Reverse Delay (Min) :").Text = "4";
            Press(page, "Update");
            Assert.Contains("|Delay updated.", Text(page));

            Press(page, "View");
            // Columns 5, 6 and 7 must show the attribute, the ban choice and the delay after a
            // reload.
            Assert.Equal(new[] { "Close", "No", "4" }, Ui.Rows(grid)[0].Skip(5));
            // Choosing "No" must have set trade_banned on the server.
            Assert.True(Rows(Get(api, "api/market/live?category=OTHERS&search=NAS"), "data").Single().GetProperty("trade_banned").GetBoolean());
        }
        finally
        {
            Task.Run(() => api.PostJsonAsync("api/settings/script_master", new { value = setting })).Result.Dispose();
            Task.Run(() => api.PostJsonAsync($"api/market/script/{S(nasdaq, "id")}/ban", new { banned = nasdaq.GetProperty("trade_banned").GetBoolean() })).Result.Dispose();
        }
    });

    /// <summary>Runs a P&amp;L summary page for the last 30 days; returns its rows and its Total footer.</summary>
    private static (List<string[]> Rows, string[] Total) Summary<T>(MainForm main, Action open) where T : Control
    {
        // open must show the page before Find can locate it.
        open();
        var page = Ui.Find<T>(main);
        Field<DateTimePicker>(page, "From :").Value = Month;
        Press(page, "VIEW");
        var grids = Ui.All<DataGridView>(page).ToList();
        // The second grid is the footer; Single throws unless it has exactly one row.
        return (Ui.Rows(grids[0]), Ui.Rows(grids[1]).Single());
    }

    /// <summary>A trade's deal; a trade that opens a position has none.</summary>
    private static double Deal(JsonElement t) => t.GetProperty("deals").ValueKind == JsonValueKind.Number ? D(t, "deals") : 0;

    /// <summary>The executed trades of the last 30 days, their deals and brokerage, and the period query.</summary>
    private static (List<JsonElement> Trades, double Deals, double Brk, string Period) Month30(ApiClient api)
    {
        // The period runs from Month to today and is escaped for the query string.
        var period = Uri.EscapeDataString($"{Day(Month)} To {Day(DateTime.Today)}");
        var trades = Rows(Get(api, "api/trade/admin-list?limit=5000&period=" + period + "&status=executed"), "trades");
        return (trades, trades.Sum(Deal), trades.Sum(t => D(t, "brk")), period);
    }

    [Fact]
    public void ScriptwisePlRowsAndTotalMatchTheTradesOfThePeriod() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        var (trades, deals, brk, period) = Month30(api);
        var (rows, total) = Summary<ScriptwisePlPage>(main, main.PreviewScriptwisePl);
        var scripts = Rows(Get(api, "api/admin/reports/scriptwise-pl?period=" + period));
        Assert.Equal(scripts.Select(r => new[] { S(r, "description"), F2(D(r, "pl")), F2(D(r, "brk")), F2(D(r, "total")), S(r, "trades") }),
            rows.Select(r => new[] { r[0], r[1], r[2], r[4], r[7] }));
        // The footer shows summed deals, brokerage negated, and their net; e.g. deals 500 and brk
        // 40 give "500.00", "-40.00" and "460.00".
        Assert.Equal(new[] { "Total:", F2(deals), F2(-brk), F2(deals - brk), trades.Count.ToString(Inv) }, new[] { total[0], total[1], total[2], total[4], total[7] });
    });

    [Fact]
    public void UserwisePlRowsAndTotalMatchTheTradesOfThePeriod() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        var (trades, deals, brk, period) = Month30(api);
        var (rows, total) = Summary<UserwisePlPage>(main, main.PreviewUserwisePl);
        var users = Rows(Get(api, "api/admin/reports/client-pl?period=" + period));
        // Column 6 is expected to equal P/L plus brokerage as the server reports them.
        Assert.Equal(users.Select(r => new[] { S(r, "username"), S(r, "parent_user"), F2(D(r, "pl")), F2(D(r, "brk")), F2(D(r, "pl") + D(r, "brk")), S(r, "trades") }),
            rows.Select(r => new[] { r[1], r[2], r[3], r[4], r[6], r[10] }));
        Assert.Equal(new[] { "Total:", F2(deals), F2(-brk), F2(deals - brk), trades.Count.ToString(Inv) }, new[] { total[0], total[3], total[4], total[6], total[10] });

        // The Symbols list offers what the period's trades hold; one of them keeps only the users who traded it.
        var page = Ui.Find<UserwisePlPage>(main);
        var symbols = Field<ComboBox>(page, "Symbols :");
        // The list must start with "All", then each distinct symbol of the period's trades.
        Assert.Equal(new[] { "All" }.Concat(trades.Select(t => S(t, "symbol")).Distinct().OrderBy(s => s)),
            symbols.Items.Cast<string>());
        // The first trade's symbol is sure to be in the list.
        var sym = S(trades[0], "symbol");
        Pick(symbols, sym);
        Press(page, "VIEW");
        var mine = trades.Where(t => S(t, "symbol") == sym).ToList();
        Assert.Equal(mine.Select(t => S(t, "username")).Distinct().OrderBy(u => u), Ui.Rows(Ui.Find<DataGridView>(page)).Select(r => r[1]));
        // The footer's column 3 must equal the deals of that symbol's trades only.
        Assert.Equal(F2(mine.Sum(Deal)), Ui.Rows(Ui.All<DataGridView>(page).Last()).Single()[3]);
    });

    [Fact]
    public void AnalyticsIpGroupsTradesByIpSearchesAndViewsTheUsers() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        main.PreviewAnalyticsIp();
        var page = Ui.Find<AnalyticsIpPage>(main);
        var grid = Ui.Find<DataGridView>(page);
        Field<DateTimePicker>(page, "From :").Value = Month;
        Press(page, "VIEW");
        // Trades are grouped by IP, counting distinct users per IP.
        var byIp = Rows(Get(api, "api/trade/admin-list?limit=5000&period=Any&status=executed"), "trades")
            .Where(t => DateTime.Parse(S(t, "created_raw"), Inv).Date >= Month)
            .GroupBy(t => S(t, "ip_address")).ToDictionary(g => g.Key, g => g.Select(t => S(t, "username")).Distinct().Count());
        Assert.Equal(byIp.OrderBy(p => p.Key).Select(p => $"{p.Key}|{p.Value}"), Ui.Rows(grid).Select(r => $"{r[2]}|{r[3]}").OrderBy(x => x));

        var ip = Ui.Rows(grid)[0][2];
        Field<TextBox>(page, "Search :").Text = ip;
        Press(page, "Search");
        Assert.Equal(new[] { ip }, Ui.Rows(grid).Select(r => r[2]));
        // Answer(null) closes the dialog that the row click opens and returns its caption, which
        // must name the IP.
        Assert.Contains(ip, Answer(null, () => Tick(grid, 0)));
    });

    [Fact]
    public void TradeReportCountsEachScriptsTradesAndNeedsAllExchanges() => Ui.Run(() =>
    {
        using var api = Api();
        using var main = Open();
        main.PreviewTradeReport();
        var page = Ui.Find<TradeReportPage>(main);
        var grid = Ui.Find<DataGridView>(page);
        Ui.All<DateTimePicker>(page).First().Value = Month;
        Press(page, "View");
        var trades = Rows(Get(api, "api/trade/admin-list?limit=5000&period=Any&status=executed"), "trades")
            .Where(t => DateTime.Parse(S(t, "created_raw"), Inv).Date >= Month).ToList();
        // For each script and expiry: buy and sell counts, quantities, a quantity-weighted buy
        // price and the summed deals; e.g. buys 2@100 and 3@110 give (200 + 330) / 5 = 106.00.
        var want = trades.GroupBy(t => $"{S(t, "symbol")} {S(t, "expiry_label")}").Select(g =>
        {
            var b = g.Where(t => S(t, "trade_type") == "BUY").ToList();
            var s = g.Where(t => S(t, "trade_type") == "SELL").ToList();
            double bq = b.Sum(t => D(t, "qty")), deal = g.Sum(Deal);
            return $"{g.Key}|{b.Count}|{s.Count}|{bq:0.##}|{s.Sum(t => D(t, "qty")):0.##}|{(bq > 0 ? b.Sum(t => D(t, "qty") * D(t, "price")) / bq : 0):0.00}|{deal:0.00}";
        }).OrderBy(x => x);
        Assert.Equal(want, Ui.Rows(grid).Select(r => string.Join("|", r[0], r[1], r[2], r[4], r[5], r[7], r[11])).OrderBy(x => x));

        // Without All Exchanges, View is expected to load nothing and show the hint instead.
        Ui.Find<CheckBox>(page, c => c.Text == "All Exchanges").Checked = false;
        Press(page, "View");
        Assert.Equal(0, grid.Rows.Count);
        Assert.Contains("|Tick All Exchanges to load the report.", Text(page));
    });

    [Fact]
    public void UserLogsNewSaysTheServerKeepsNoChangeLog() => Ui.Run(() =>
    {
        using var main = Open();
        main.PreviewUserLogs();
        var page = Ui.Find<UserLogsPage>(main);
        Press(page, "VIEW");
        // The page is expected to show this notice and leave its grid empty.
        Assert.Contains("|Server does not keep this change log.", Text(page));
        Assert.Equal(0, Ui.Find<DataGridView>(page).Rows.Count);
    });

    [Fact]
    public void ScriptBufferLimitUpdatesTickedRowsAndAReloadShowsIt() => Ui.Run(() =>
    {
        using var api = Api();
        // The buffer setting is read first so that finally can post it back unchanged.
        var setting = Get(api, "api/settings/script_buffer").GetProperty("value");
        try
        {
            using var main = Open();
            main.PreviewScriptBuffer();
            var page = Ui.Find<ScriptBufferPage>(main);
            var grid = Ui.Find<DataGridView>(page);
            Pick(Field<ComboBox>(page, "Exchange Name :"), "MCX");
            Press(page, "Apply");
            var scripts = Rows(Get(api, "api/market/live?category=MCX"), "data").OrderBy(r => S(r, "symbol"), StringComparer.OrdinalIgnoreCase).ToList();
            // Reads value[map][script id] as a string or a number; a missing map or id counts as
            // "0.00".
            string Saved(JsonElement value, string map, JsonElement script) =>
                value.TryGetProperty(map, out var m) && m.TryGetProperty(S(script, "id"), out var a) ? F2(double.Parse(a.ToString(), Inv)) : "0.00";
            Assert.Equal(scripts.Select(s => new[] { S(s, "symbol"), Saved(setting, "amounts", s), Saved(setting, "own", s) }),
                Ui.Rows(grid).Select(r => new[] { r[2], r[3], r[4] }));

            // Only row 1 is ticked, so only that script's amount should change.
            Tick(grid, 1);
            Field<TextBox>(page, "Buffer Amount :").Text = "1234.5";
            Press(page, "Update");
            Assert.Contains("|Buffer amount saved.", Text(page));
            var before = Ui.Rows(grid);
            Press(page, "Apply");
            Assert.Equal("1234.50", Ui.Rows(grid)[1][3]);
            // Rows read just after Update already show the change, so a reload must match them
            // exactly.
            Assert.Equal(before, Ui.Rows(grid));
            // The server is expected to store the amount as the string "1234.50".
            Assert.Equal("1234.50", Get(api, "api/settings/script_buffer").GetProperty("value").GetProperty("amounts").GetProperty(S(scripts[1], "id")).GetString());
        }
        finally
        {
            Task.Run(() => api.PostJsonAsync("api/settings/script_buffer", new { value = setting })).Result.Dispose();
        }
    });
}
