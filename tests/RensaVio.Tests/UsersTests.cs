/*
 * Exercises the Users section against the server: Create User, User List filters and switches, the
 * User Details tabs, credit moves, the Search User tree and StatusWise Users. Each test compares
 * what the UI shows with what the API returns at that moment, through Users, which reads the full
 * user list with its own ApiClient. Private controls are reached by field name through F, and
 * side-menu pages through Side. Modal confirmations are answered through AnswerNextDialog, which
 * lets a Ui.NextDialog timer press the button. Users are created with unique names, so reruns
 * against the same server add rows instead of colliding.
 */
using System.Reflection;
using RensaVio.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Tests;

/// <summary>Users: Create User, User List, User Details and its tabs, Search User, StatusWise Users.</summary>
[Collection("UI")]
public sealed class UsersTests
{
    /// <summary>
    /// Reads a private instance field by name; a renamed field makes GetField return null and the
    /// GetValue call throw.
    /// </summary>
    private static T F<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    private static MainForm Open(string user, string password) => Ui.OpenMain(user, password);

    /// <summary>
    /// Clicks Users only when the wanted item is hidden, so an already expanded menu is left alone;
    /// the first control of type T is the page the item opened.
    /// </summary>
    private static T Side<T>(MainForm main, string item) where T : Control
    {
        var users = Ui.Find<SideMenuItem>(main, i => i.Text == "Users");
        if (!Ui.Find<SideMenuItem>(main, i => i.Text == item).Visible) Ui.Click(users);
        Ui.Click(Ui.Find<SideMenuItem>(main, i => i.Text == item));
        Ui.Pump(100);
        return Ui.Find<T>(main);
    }

    /// <summary>
    /// Each client carries the token of its own sign-in, separate from the window under test.
    /// </summary>
    private static ApiClient Api(string user, string password) => new(Ui.Server) { Token = Ui.SignIn(user, password).Token };

    /// <summary>Every user the signed-in account sees, as the server answers now.</summary>
    private static List<UserListRow> Users(ApiClient api) =>
        UserListData.Parse(Task.Run(() => api.GetJsonAsync("api/admin/reports/user-list?scope=all")).Result.RootElement);

    /// <summary>
    /// Appends the time to the millisecond, so at 14:03:07.042 the head "UC" becomes "UC140307042".
    /// </summary>
    private static string Unique(string head) => head + DateTime.Now.ToString("HHmmssfff");

    /// <summary>Answers the next modal window (pressing <paramref name="button"/> or closing it) and returns its texts.</summary>
    private static List<string> AnswerNextDialog(Action open, string? button = null) => Ui.NextDialog(open,
        button == null ? null : d => Ui.All<Button>(d).First(b => b.Text.Replace("&", "") == button).PerformClick());

    /// <summary>
    /// Waits until the status is neither empty nor "Saving…", so the text returned is the final
    /// outcome of the save.
    /// </summary>
    private static string SaveCreate(CreateUserPage page)
    {
        var status = F<Label>(page, "_status");
        F<Button>(page, "_save").PerformClick();
        Assert.True(Ui.Until(() => status.Text != "" && status.Text != "Saving…"));
        return status.Text;
    }

    /// <summary>
    /// Every field is set on each call, so each save below starts from known values and changes
    /// only the field under test.
    /// </summary>
    private static void Fill(CreateUserPage page, string name, string login, string password, string retype, string credit)
    {
        F<TextBox>(page, "_name").Text = name;
        F<TextBox>(page, "_username").Text = login;
        F<TextBox>(page, "_password").Text = password;
        F<TextBox>(page, "_retype").Text = retype;
        F<TextBox>(page, "_credit").Text = credit;
    }

    [Fact]
    public void CreateUserSavesClientsAndMastersAndRefusesBadInput() => Ui.Run(() =>
    {
        using var admin = Api("ADMIN", "admin123");
        // The count taken before the refused saves must be unchanged after them.
        int before = Users(admin).Count;
        using var main = Open("ADMIN", "admin123");
        var page = Side<CreateUserPage>(main, "Create User");
        var master = F<ComboBox>(page, "_master");
        var createFor = F<CheckBox>(page, "_createFor");
        // Checking Create For enables and fills the master combo; waiting for more than one item
        // means the masters have loaded.
        createFor.Checked = true;
        Assert.True(Ui.Until(() => master.Items.Count > 1));
        Assert.True(master.Enabled);
        master.SelectedItem = master.Items.Cast<object>().First(m => m.ToString() == "MASTER1");
        F<DataGridView>(page, "_grid").Rows[0].Cells[0].Value = true;
        F<ToggleSwitch>(page, "_autoSquare").Checked = true;

        string client = Unique("UC");
        Fill(page, "", client, "secret1", "secret1", "1000");
        // The refusals come in this order: empty name, a 3-character password under the
        // 6-character minimum, a retype mismatch, and a taken name. The last one is shown
        // upper-cased as CLIENT1.
        Assert.Equal("Name and Username are required.", SaveCreate(page));
        Fill(page, "Test Client", client, "abc", "abc", "1000");
        Assert.Equal("Password must be at least 6 characters.", SaveCreate(page));
        Fill(page, "Test Client", client, "secret1", "secret2", "1000");
        Assert.Equal("Password and Retype Password must match.", SaveCreate(page));
        Fill(page, "Test Client", "client1", "secret1", "secret1", "1000");
        Assert.Equal("Username CLIENT1 is already taken.", SaveCreate(page));
        Assert.Equal(before, Users(admin).Count);

        Fill(page, "Test Client", client, "secret1", "secret1", "1000");
        Assert.Equal("User created. Username: " + client, SaveCreate(page));

        string boss = Unique("UM");
        // The master type is where the PL and brokerage share boxes are used; the master gets
        // credit 0.
        page.PreviewSetType(true);
        Fill(page, "Test Master", boss, "secret1", "secret1", "0");
        F<TextBox>(page, "_plShare").Text = "20";
        F<TextBox>(page, "_brkShare").Text = "10";
        Assert.Equal("User created. Username: " + boss, SaveCreate(page));

        var list = Side<UserListPage>(main, "User List");
        // Scope 1 with state 0 lists every active user, which includes both new accounts.
        Search(list, 1, 0, 0, "");
        var rows = Ui.Rows(Ui.Find<DataGridView>(list));
        var c = rows.Single(r => r[2] == client);
        // Columns read here: 3 name, 4 type, 5 parent, 6 credit, 10 close-only; column 11 is the
        // margin square-off switch, On because auto square-off was turned on before saving.
        Assert.Equal(new[] { "Test Client", "Client", "MASTER1", "1000", "Off" }, new[] { c[3], c[4], c[5], c[6], c[10] });
        Assert.Equal("On", c[11]);
        var m = rows.Single(r => r[2] == boss);
        // Column 8 shows the PL share, so the 20 typed earlier appears as "20.00%".
        Assert.Equal(new[] { "Master", "ADMIN", "0", "20.00%" }, new[] { m[4], m[5], m[6], m[8] });
    });

    /// <summary>Sets User List's filters once its last load is done and presses Search.</summary>
    private static void Search(UserListPage page, int scope, int type, int state, string text)
    {
        // Search stays disabled while a load runs, so it is awaited both before the filters change
        // and after the click.
        var view = Ui.Button(page, "Search");
        Assert.True(Ui.Until(() => view.Enabled));
        // Index meanings, as the expectations below show: scope 0 is direct users and 1 is all;
        // type 0 is any, 1 is clients and 2 is masters; state 0 is active, 1 inactive, 2 banned
        // and 3 any.
        F<ComboBox>(page, "_scope").SelectedIndex = scope;
        F<ComboBox>(page, "_type").SelectedIndex = type;
        F<ComboBox>(page, "_state").SelectedIndex = state;
        F<TextBox>(page, "_search").Text = text;
        view.PerformClick();
        Assert.True(Ui.Until(() => view.Enabled));
    }

    /// <summary>
    /// Calls the grid's protected OnCellClick, as a mouse click on that cell would.
    /// </summary>
    private static void ClickCell(DataGridView grid, int column, int row) =>
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(grid, [new DataGridViewCellEventArgs(column, row)]);

    /// <summary>A fresh client under MASTER1, made through the API, so switches can be flipped freely.</summary>
    private static string NewClient(ApiClient admin)
    {
        string login = Unique("UX");
        // The parent id comes from signing in as MASTER1; disposing the Result releases the
        // response document.
        Task.Run(() => admin.PostJsonAsync("api/user/create", new Dictionary<string, object?>
        {
            ["name"] = "Switch Test", ["username"] = login, ["role"] = "customer", ["password"] = "secret1", ["parent_id"] = Ui.SignIn("MASTER1", "master123").UserId,
        })).Result.Dispose();
        return login;
    }

    [Fact]
    public void UserListFiltersSavesSwitchesAndOpensThePagesItLinks() => Ui.Run(() =>
    {
        using var admin = Api("ADMIN", "admin123");
        string login = NewClient(admin);
        var all = Users(admin);
        using var main = Open("ADMIN", "admin123");
        var page = Side<UserListPage>(main, "User List");
        var grid = Ui.Find<DataGridView>(page);
        var search = Ui.Button(page, "Search");
        List<string> Names() => Ui.Rows(grid).Select(r => r[2]).ToList();
        void Show(int scope, int type, int state, string text) => Search(page, scope, type, state, text);
        // The grid must list usernames in ordinal order, because the expectations are compared as
        // ordered sequences.
        IEnumerable<string> Expect(Func<UserListRow, bool> keep) => all.Where(keep).Select(u => u.Username).OrderBy(u => u, StringComparer.Ordinal);

        Show(0, 0, 3, "");
        Assert.Equal(Expect(u => u.Parent == "ADMIN"), Names());
        Show(1, 0, 3, "");
        Assert.Equal(Expect(_ => true), Names());
        Assert.Contains("CLIENT1", Names());
        Show(1, 2, 0, "");
        Assert.Equal(Expect(u => u.IsMaster && u.Status == "active"), Names());
        Show(1, 1, 1, "");
        Assert.Equal(Expect(u => !u.IsMaster && u.Status == "inactive"), Names());
        // The lowercase "client" text still matches, because the expectation filters upper-case
        // names on "CLIENT".
        Show(1, 1, 2, "client");
        Assert.Equal(Expect(u => !u.IsMaster && u.Status == "banned" && u.Username.Contains("CLIENT")), Names());
        Show(1, 0, 3, login);
        Assert.Equal([login], Names());
        // A new client's switches in columns 9 to 12 are Bet On, Close Only Off, Margin Square-off
        // Off and Status On.
        Assert.Equal(new[] { "On", "Off", "Off", "On" }, Ui.Rows(grid)[0].Skip(9).Take(4));

        // Columns 9 to 11 flip and save with no confirmation; each wait ends only once the grid
        // shows the new value.
        ClickCell(grid, 9, 0);
        Assert.True(Ui.Until(() => Ui.Rows(grid)[0][9] == "Off"));
        ClickCell(grid, 10, 0);
        Assert.True(Ui.Until(() => Ui.Rows(grid)[0][10] == "On"));
        ClickCell(grid, 11, 0);
        Assert.True(Ui.Until(() => Ui.Rows(grid)[0][11] == "On"));
        // Status asks first; after "No" the pump lets any late change show before the cell is
        // checked as still On.
        Assert.Contains("Status", AnswerNextDialog(() => ClickCell(grid, 12, 0), "No"));
        Ui.Pump(300);
        Assert.Equal("On", Ui.Rows(grid)[0][12]);
        AnswerNextDialog(() => ClickCell(grid, 12, 0), "Yes");
        Assert.True(Ui.Until(() => Ui.Rows(grid)[0][12] == "Off"));
        // The inactive-state filter now finds the user, so the grid and the server record below
        // both show all four flips.
        Show(1, 0, 1, login);
        Assert.Equal(new[] { "Off", "On", "On", "Off" }, Ui.Rows(grid).Single().Skip(9).Take(4));
        var saved = Users(admin).Single(u => u.Username == login);
        Assert.Equal((false, true, true, "inactive"), (saved.Bet, saved.CloseOnly, saved.MarginSquareOff, saved.Status));

        // Clicking the username cell opens User Details as a modal window, which AnswerNextDialog
        // closes after reading its caption.
        Assert.Contains("User Details  [" + login + " - Switch Test]", AnswerNextDialog(() => ClickCell(grid, 2, 0)));
        // The first icon opens the Search User form and the second adds a Create User page inside
        // the main window.
        var icons = Ui.All<PictureBox>(page).ToList();
        Ui.Click(icons[0]);
        Assert.True(Ui.Until(() => Application.OpenForms.OfType<SearchUserForm>().Any()));
        Application.OpenForms.OfType<SearchUserForm>().Single().Close();
        Ui.Click(icons[1]);
        Assert.Single(Ui.All<CreateUserPage>(main));
    });

    /// <summary>Clicks a User Details tab and returns the page it shows.</summary>
    private static Control Tab(UserDetailsForm form, string name)
    {
        Ui.Button(form, name).PerformClick();
        // The current tab page is the form's visible child docked to fill.
        return form.Controls.Cast<Control>().First(c => c.Visible && c.Dock == DockStyle.Fill);
    }

    private static UserDetailsForm Details(ApiClient api, Session session, UserListRow row)
    {
        var form = new UserDetailsForm(api, session, row);
        form.Show();
        return form;
    }

    private static string Status(Control page, params string[] texts)
    {
        // The assertion message lists every label's text, so a timeout shows what the page did
        // display.
        Assert.True(Ui.Until(() => Ui.All<Label>(page).Any(l => texts.Contains(l.Text))), string.Join(" | ", Ui.All<Label>(page).Select(l => l.Text)));
        return Ui.All<Label>(page).First(l => texts.Contains(l.Text)).Text;
    }

    [Fact]
    public void UserDetailsTabsShowTheUserAndSavesSurviveReopening() => Ui.Run(() =>
    {
        var session = Ui.SignIn("ADMIN", "admin123");
        using var api = new ApiClient(Ui.Server) { Token = session.Token };
        var all = Users(api);
        var client1 = all.Single(u => u.Username == "CLIENT1");
        using (var form = Details(api, session, client1))
        {
            var grid = F<DataGridView>(form, "_grid");
            Assert.True(Ui.Until(() => grid.Rows.Count > 0));
            using (var doc = Task.Run(() => api.GetJsonAsync("api/admin/reports/open-positions?user_id=" + client1.Id)).Result)
                Assert.Equal(PositionData.Parse(doc.RootElement).Groups.Select(g => g.Symbol).OrderBy(x => x), Ui.Rows(grid).Select(r => r[2]).OrderBy(x => x));
            // The footer reads "PL : x|…"; parts 0, 2, 3 and 4 are PL, balance, credit and total.
            // For example, credit 1000, balance 50 and PL -20 must give a total of 1030 to two
            // decimals.
            var foot = Ui.All<Label>(form).Single(l => l.Text.StartsWith("PL : ")).Text.Split('|').Select(p => double.Parse(p.Split(':')[1], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal((client1.Balance, client1.Credit), (foot[2], foot[3]));
            Assert.Equal(foot[3] + foot[2] + foot[0], foot[4], 2);
            // The hand-cursor panel docked left opens the CF Margin Squareoff dialog.
            Assert.Contains("CF Margin Squareoff", AnswerNextDialog(() => Ui.Click(Ui.All<Panel>(form).First(p => p.Cursor == Cursors.Hand && p.Dock == DockStyle.Left))));

            var page = Tab(form, "Trades");
            var tradesGrid = Ui.Find<DataGridView>(page);
            using (var doc = Task.Run(() => api.GetJsonAsync($"api/trade/admin-list?date={DateTime.Today:yyyy-MM-dd}&user_id={client1.Id}")).Result)
                Assert.True(Ui.Until(() => tradesGrid.Rows.Count == doc.RootElement.GetProperty("count").GetInt32()));
            Assert.All(Ui.Rows(tradesGrid), r => Assert.Equal("CLIENT1", r[0]));
            foreach (var name in new[] { "Deleted Trades", "Rejection Log", "Account Summary" })
                Assert.True(Ui.Until(() => Ui.All<ComboBox>(Tab(form, name)).Any(c => c.Text == "CLIENT1")), name);
            var ledger = Ui.Find<DataGridView>(Tab(form, "Account Summary"));
            Assert.True(Ui.Until(() => ledger.Rows.Count > 0));
            // Column 7 of the last ledger row is the running balance, which must equal the user's
            // balance.
            Assert.Equal(client1.Balance, double.Parse(Ui.Rows(ledger).Last()[7], System.Globalization.CultureInfo.InvariantCulture), 2);

            page = Tab(form, "Script Master");
            Ui.Button(page, "View").PerformClick();
            var scripts = Ui.Find<DataGridView>(page);
            using (var doc = Task.Run(() => api.GetJsonAsync("api/market/live?category=NSE")).Result)
                Assert.True(Ui.Until(() => scripts.Rows.Count > 0 && scripts.Rows.Count == doc.RootElement.GetProperty("count").GetInt32()));

            page = Tab(form, "Share Details");
            using (var doc = Task.Run(() => api.GetJsonAsync($"api/user/{client1.Id}/sharing")).Result)
            {
                // PL shares are formatted like the page, so 20 becomes "20.00%"; brokerage shares
                // use their raw JSON text, and every text box is compared as a sorted set.
                var want = doc.RootElement.GetProperty("pl_sharing").EnumerateArray()
                    .Select(x => x.GetProperty("share").GetDouble().ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%")
                    .Concat(doc.RootElement.GetProperty("brokerage_sharing").EnumerateArray().Select(x => x.GetProperty("share").ToString())).OrderBy(x => x);
                Assert.True(Ui.Until(() => Ui.All<TextBox>(page).Select(t => t.Text).OrderBy(x => x).SequenceEqual(want)));
            }
            Assert.True(Ui.Until(() => Ui.Find<DataGridView>(Tab(form, "Trade Margin")).Rows.Count > 0));

            page = Tab(form, "User Info");
            Assert.True(Ui.Until(() => Ui.All<Label>(page).Any(l => l.Text == "Client One") && Ui.All<Label>(page).Any(l => l.Text == "MASTER1")));
            var link = Ui.Find<LinkLabel>(page, l => l.Text == "Open Credit");
            // Raises the protected OnLinkClicked for the link's only entry; the Open Credit link
            // must switch the window to the credit page.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
            Assert.IsType<UserDetailsCreditPage>(form.Controls.Cast<Control>().First(c => c.Visible && c.Dock == DockStyle.Fill));
            var strip = Ui.Button(form, "Intraday History").Parent!;
            // One "›" press per strip control is enough to scroll the last tab into view; the same
            // number of "‹" presses brings the first tab back.
            foreach (var _ in strip.Controls) Ui.Button(form, "›").PerformClick();
            Assert.InRange(Ui.Button(form, "Intraday History").Right, 0, strip.ClientSize.Width);
            Assert.IsType<IntradayHistoryPage>(Tab(form, "Intraday History"));
            foreach (var _ in strip.Controls) Ui.Button(form, "‹").PerformClick();
            Assert.True(Ui.Button(form, "Positions") is { Visible: true, Left: >= 0 });
        }

        using (var form = Details(api, session, all.Single(u => u.Username == "MASTER1")))
        {
            var list = Ui.Find<DataGridView>(Tab(form, "User List"));
            // A master's User List tab shows only its active direct clients.
            var want = all.Where(u => u.Parent == "MASTER1" && !u.IsMaster && u.Active).Select(u => u.Username).OrderBy(u => u);
            Assert.True(Ui.Until(() => Ui.Rows(list).Select(r => r[2]).OrderBy(u => u).SequenceEqual(want)));
        }

        string login = NewClient(api);
        var fresh = Users(api).Single(u => u.Username == login);
        string brk;
        using (var form = Details(api, session, fresh))
        {
            var page = Tab(form, "Group Settings");
            var groups = Ui.Find<DataGridView>(page);
            Assert.True(Ui.Until(() => groups.Rows.Count > 2 && Ui.All<Label>(page).All(l => l.Text != "Loading…")));
            var exchange = Ui.Find<ComboBox>(page);
            exchange.SelectedItem = "MCX";
            exchange.SelectedItem = "NSE";   // picked again while MCX still loads
            // The rows must end up as the NSE catalog, so a late MCX answer must not replace the
            // NSE list.
            Assert.True(Ui.Until(() => Ui.All<Label>(page).All(l => l.Text != "Loading…")
                && Ui.Rows(groups).Select(r => r[1]).SequenceEqual(QtyGroupCatalog.For("NSE").Select(g => g.Label))));
            int two = Ui.Rows(groups).FindIndex(r => r[1] == "NSE 2 LOT");
            // Selecting the NSE 2 LOT row and pressing Update assigns that group; the reopened
            // form below checks that it was kept.
            ClickCell(groups, 1, two);
            Ui.Button(page, "Update").PerformClick();
            Status(page, "Updated NSE 2 LOT.");

            page = Tab(form, "Quantity Settings");
            var qty = Ui.Find<DataGridView>(page);
            // The Quantity Settings page shows the group chosen on the Group Settings tab.
            Assert.True(Ui.Until(() => qty.Rows.Count > 0 && Ui.All<Label>(page).Any(l => l.Text == "NSE 2 LOT")));
            exchange = Ui.Find<ComboBox>(page);
            exchange.SelectedItem = "MCX";
            exchange.SelectedItem = "NSE";
            Status(page, "NSE 2 LOT");
            // SettingValue leaves a JSON array as an array.
            Assert.Equal(System.Text.Json.JsonValueKind.Array, QtyLimitMap.SettingValue(System.Text.Json.JsonDocument.Parse("[1]").RootElement).ValueKind);
            Ui.Button(page, "Edit").PerformClick();
            // "1,00" is refused, and the message names the row by its first cell; "100" is
            // accepted and comes back as "100.000" after reopening.
            qty.Rows[0].Cells[2].Value = "1,00";
            Ui.Button(page, "Update").PerformClick();
            Status(page, $"Enter a number for {qty.Rows[0].Cells[0].Value}.");
            qty.Rows[0].Cells[2].Value = "100";
            Ui.Button(page, "Update").PerformClick();
            Status(page, "Quantity settings updated.");

            page = Tab(form, "Brk");
            F<TextBox>(page, "_amount").Text = "25";
            Ui.Button(page, "Apply").PerformClick();
            var brkGrid = Ui.Find<DataGridView>(page);
            Assert.True(Ui.Until(() => brkGrid.Rows.Count > 0));
            // The brokerage value after applying 25 is kept to compare with the reopened form.
            brk = Ui.Rows(brkGrid)[0][4];
            Assert.StartsWith("25", brk);
            Ui.Button(page, "Update").PerformClick();
            Status(page, "Brk setting updated.");
        }
        // A second window for the same user reloads every tab from the server, so the saved
        // settings must come back from it.
        using (var form = Details(api, session, fresh))
        {
            var page = Tab(form, "Group Settings");
            var groups = Ui.Find<DataGridView>(page);
            Assert.True(Ui.Until(() => Ui.Rows(groups).Any(r => r[1] == "NSE 2 LOT" && r[2] != "")));
            page = Tab(form, "Quantity Settings");
            var qty = Ui.Find<DataGridView>(page);
            Assert.True(Ui.Until(() => qty.Rows.Count > 0 && Ui.Rows(qty)[0][2] == "100.000"));
            page = Tab(form, "Brk");
            Ui.Button(page, "Apply").PerformClick();
            var brkGrid = Ui.Find<DataGridView>(page);
            Assert.True(Ui.Until(() => brkGrid.Rows.Count > 0));
            Assert.Equal(brk, Ui.Rows(brkGrid)[0][4]);
        }
    });

    [Fact]
    public void UserDetailsCreditMovesTheBalanceAndRefusesAnEmptyAmount() => Ui.Run(() =>
    {
        var session = Ui.SignIn("ADMIN", "admin123");
        using var api = new ApiClient(Ui.Server) { Token = session.Token };
        string login = NewClient(api);
        var fresh = Users(api).Single(u => u.Username == login);
        // Reads the user's coin balance straight from the ledger API, independent of the grid.
        double Coins() => Task.Run(() => api.GetJsonAsync("api/ledger/transactions?user_id=" + fresh.Id)).Result.RootElement.GetProperty("coin_balance").GetDouble();
        using var form = Details(api, session, fresh);
        var page = Tab(form, "Credit");
        var grid = Ui.Find<DataGridView>(page);
        var submit = Ui.Button(page, "Submit");
        Assert.True(Ui.Until(() => Ui.Button(page, "View").Enabled));
        // An empty amount is refused and the balance stays 0.
        submit.PerformClick();
        Status(page, "Enter a valid amount.");
        Assert.Equal(0, Coins());

        // A credit of 500 and then a debit of 200 leave 300; each row reads opening, credit,
        // debit, closing, as in 0/500/—/500 and 500/—/200/300.
        F<TextBox>(page, "_amount").Text = "500";
        submit.PerformClick();
        Assert.True(Ui.Until(() => grid.Rows.Count == 1));
        F<RadioButton>(page, "_debit").Checked = true;
        F<TextBox>(page, "_amount").Text = "200";
        submit.PerformClick();
        Assert.True(Ui.Until(() => grid.Rows.Count == 2));
        Assert.Equal(300, Coins());
        var rows = Ui.Rows(grid);
        Assert.Equal(new[] { "0.00", "500.00", "", "500.00" }, rows[0].Skip(1).Take(4));
        Assert.Equal(new[] { "500.00", "", "200.00", "300.00" }, rows[1].Skip(1).Take(4));
        Assert.Equal(new[] { "ADMIN", "ADMIN" }, rows.Select(r => r[6]));

        // 1000 is more than the 300 held, so the debit is refused and the balance is unchanged.
        F<TextBox>(page, "_amount").Text = "1000";
        submit.PerformClick();
        Status(page, $"Insufficient balance. {login} has 300 coins.");
        Assert.Equal(300, Coins());
    });

    /// <summary>
    /// Flattens the tree depth first into each node's full path.
    /// </summary>
    private static List<string> Tree(TreeNodeCollection nodes) =>
        nodes.Cast<TreeNode>().SelectMany(n => new[] { n.FullPath }.Concat(Tree(n.Nodes))).ToList();

    [Fact]
    public void SearchUserTreeFollowsTheDownlineAndKeepsMatchesWithTheirParents() => Ui.Run(() =>
    {
        foreach (var (user, password) in new[] { ("ADMIN", "admin123"), ("MASTER1", "master123") })
        {
            using var api = Api(user, password);
            var rows = Users(api);
            using var main = Open(user, password);
            Ui.Click(Ui.Find<SideMenuItem>(main, i => i.Text == "Users"));
            Ui.Click(Ui.Find<SideMenuItem>(main, i => i.Text == "Search User"));
            var form = Application.OpenForms.OfType<SearchUserForm>().Single();
            var tree = Ui.Find<TreeView>(form);
            // Builds the expected full path by walking up parents to the signed-in user, whose
            // root label carries "(ADMIN)" or "(MASTER)"; each user then adds its name with
            // "(MASTER)" or "(CLIENT)".
            string Path(UserListRow r) => (r.Parent == user ? user + (user == "ADMIN" ? " (ADMIN)" : " (MASTER)") : Path(rows.Single(p => p.Username == r.Parent)))
                + "\\" + r.Username + (r.IsMaster ? " (MASTER)" : " (CLIENT)");
            // One node per visible user plus the root.
            Assert.True(Ui.Until(() => Tree(tree.Nodes).Count == rows.Count + 1));
            Assert.Equal(rows.Select(Path).OrderBy(p => p), Tree(tree.Nodes).Skip(1).OrderBy(p => p));

            var box = Ui.Find<TextBox>(form);
            box.Text = "ient1";
            // Enter is sent through the protected OnKeyDown; the lowercase text matches upper-case
            // names, so the expected hits are filtered on "IENT1".
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(box, [new KeyEventArgs(Keys.Enter)]);
            var hits = rows.Where(r => r.Username.Contains("IENT1")).Select(Path).ToList();
            Assert.NotEmpty(hits);
            // Each hit keeps every ancestor below the root. A path with two separators gives its
            // first two parts and the whole path; Distinct merges shared parents, and Skip(1)
            // drops the root on both sides.
            Assert.Equal(hits.SelectMany(h => Enumerable.Range(1, h.Count(ch => ch == '\\')).Select(n => string.Join("\\", h.Split('\\').Take(n + 1)))).Distinct().OrderBy(p => p),
                Tree(tree.Nodes).Skip(1).OrderBy(p => p));
            form.Close();
        }
    });

    [Fact]
    public void StatusWiseUsersListsWhoseFlagMatchesAndFollowsUserListChanges() => Ui.Run(() =>
    {
        using var admin = Api("ADMIN", "admin123");
        string login = NewClient(admin);
        var all = Users(admin);
        using var main = Open("ADMIN", "admin123");
        // The page is reopened on each call. Types 1 to 4 are Bet, Close Only, Margin Square-off
        // and Active, combo index 0 means On, and column 1 holds the username.
        List<string> Flagged(int type, bool on)
        {
            var page = Side<StatusWiseUsersPage>(main, "StatusWise Users");
            var grid = Ui.Find<DataGridView>(page);
            F<ComboBox>(page, "_type").SelectedIndex = type;
            F<ComboBox>(page, "_on").SelectedIndex = on ? 0 : 1;
            Ui.Button(page, "Search").PerformClick();
            // Waits for at least one row, so every type and state tried must match some user.
            Assert.True(Ui.Until(() => grid.Rows.Count > 0));
            return Ui.Rows(grid).Select(r => r[1]).ToList();
        }
        var flags = new Func<UserListRow, bool>[] { u => u.Bet, u => u.CloseOnly, u => u.MarginSquareOff, u => u.Active };
        for (int type = 1; type <= 4; type++)
            foreach (var on in new[] { true, false })
                Assert.Equal(all.Where(u => flags[type - 1](u) == on).Select(u => u.Username).OrderBy(u => u), Flagged(type, on).OrderBy(u => u));
        // A new client starts with Bet on.
        Assert.Contains(login, Flagged(1, true));

        var list = Side<UserListPage>(main, "User List");
        Search(list, 1, 0, 3, login);
        // Turning Bet off in User List must move the user from the On list to the Off list.
        ClickCell(Ui.Find<DataGridView>(list), 9, 0);
        Assert.True(Ui.Until(() => Ui.Rows(Ui.Find<DataGridView>(list))[0][9] == "Off"));
        Assert.Contains(login, Flagged(1, false));
        Assert.DoesNotContain(login, Flagged(1, true));
    });

    [Fact]
    public void MasterCreatingAClientSpendsItsOwnCredit() => Ui.Run(() =>
    {
        var session = Ui.SignIn("MASTER1", "master123");
        using var api = new ApiClient(Ui.Server) { Token = session.Token };
        // Reads the master's own remaining credit from its user record.
        double credit() => UserCreateData.ParseViewer(Task.Run(() => api.GetJsonAsync("api/user/" + session.UserId)).Result.RootElement).Credit;
        double start = credit();
        using var main = Open("MASTER1", "master123");
        var page = Side<CreateUserPage>(main, "Create User");
        // A master can't create users for another master; the master combo is fixed to itself.
        Assert.False(F<CheckBox>(page, "_createFor").Enabled);
        Assert.Equal("MASTER1", F<ComboBox>(page, "_master").Text);
        F<DataGridView>(page, "_grid").Rows[0].Cells[0].Value = true;
        string client = Unique("UK");
        Fill(page, "Kid", client, "secret1", "secret1", "500");
        // Waits until the master's limits have loaded, so the save is checked against real credit.
        Assert.True(Ui.Until(() => F<ViewerLimits>(page, "_viewer").Credit > 0));
        Assert.Equal("User created. Username: " + client, SaveCreate(page));
        // The master's credit drops by exactly the 500 given to the new client.
        Assert.Equal(start - 500, credit());
        var row = Users(api).Single(u => u.Username == client);
        Assert.Equal(("MASTER1", 500.0), (row.Parent, row.Credit));
    });
}
