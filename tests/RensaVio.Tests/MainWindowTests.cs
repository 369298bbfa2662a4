/*
 * Drives the main window through the Ui helpers: each test runs inside Ui.Run, signs in as ADMIN
 * or CLIENT1, then clicks sidebar items, sends keys through xdotool and asserts on which pages,
 * labels and bars are present or visible. The dashboard and status bar tests also sign in
 * separately with ApiClient, fetch api/dashboard-stats and compare those figures with what the
 * window shows.
 */
using RensaVio.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Tests;

/// <summary>The main window: sidebar, toolbar, shortcuts, bars, roles, logout, dashboard and status bar.</summary>
[Collection("UI")]
public sealed class MainWindowTests
{
    private static MainForm Open(string user, string password) => Ui.OpenMain(user, password);

    private static SideMenuItem Item(MainForm main, string text) => Ui.Find<SideMenuItem>(main, i => i.Text == text);

    /// <summary>Presses the keys on the X server's keyboard (xdotool) with the pointer on the window, while the
    /// program's own message loop runs: Mono's DoEvents hands keys to no ProcessCmdKey.</summary>
    private static void Press(MainForm main, string keys)
    {
        // The centre of the client area is converted to screen coordinates, because xdotool moves
        // the pointer there before it sends the keys.
        var at = main.PointToScreen(new Point(main.ClientSize.Width / 2, main.ClientSize.Height / 2));
        using var xdotool = System.Diagnostics.Process.Start("xdotool", $"mousemove {at.X} {at.Y} key {keys}");
        // A fresh ApplicationContext keeps the message loop running while the keys arrive; the 300
        // ms timer calls ExitThread once xdotool has exited, so Press returns only after every key
        // has been sent and handled by the loop.
        var loop = new ApplicationContext();
        using var end = new System.Windows.Forms.Timer { Interval = 300 };
        end.Tick += (_, _) => { if (xdotool!.HasExited) loop.ExitThread(); };
        end.Start();
        Application.Run(loop);
    }

    [Fact]
    public void SidebarToolbarShortcutsAndBarsDriveTheWindow() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        // The container of the File item must be at least seven item heights tall.
        Assert.True(Item(main, "File").Parent!.Height >= 7 * Item(main, "File").Height);
        Ui.Click(Item(main, "View"));
        Assert.True(Item(main, "Trades").Visible);
        // Clicking Users is expected to hide the Trades item that View had shown, so only one
        // group stays expanded.
        Ui.Click(Item(main, "Users"));
        Assert.False(Item(main, "Trades").Visible);
        Assert.True(Item(main, "User List").Visible);

        // The first button with an image and no text is taken as the toolbar's Market Watch
        // button.
        Ui.All<Button>(main).First(b => b.Image != null && b.Text == "").PerformClick();
        Assert.Single(Ui.All<MarketWatchPage>(main));
        Press(main, "ctrl+o");
        Assert.Single(Ui.All<OptionChainPage>(main));
        Press(main, "F3");
        Assert.Single(Ui.All<TradesPage>(main));
        Press(main, "F4");
        Assert.Single(Ui.All<OrdersPage>(main));
        Press(main, "F6");
        Assert.Single(Ui.All<PositionsPage>(main));
        // After ctrl+m, Market Watch is present and Positions is gone, so a shortcut is expected
        // to replace the shown page rather than add one.
        Press(main, "ctrl+m");
        Assert.Single(Ui.All<MarketWatchPage>(main));
        Assert.Empty(Ui.All<PositionsPage>(main));

        // Three Parent hops from the File item are expected to reach the panel whose width the
        // toggle changes, so this depends on how the sidebar is nested.
        var sidebar = Item(main, "File").Parent!.Parent!.Parent!;
        int open = sidebar.Width;
        var toggle = Ui.All<Control>(sidebar).First(c => c.GetType().Name == "SidebarToggle");
        Ui.Click(toggle);
        // The collapsed width must be under a third of the open width, and the second click must
        // restore the exact open width.
        Assert.True(sidebar.Width < open / 3);
        Ui.Click(toggle);
        Assert.Equal(open, sidebar.Width);

        var status = Ui.Find<Label>(main, l => l.Text.StartsWith("PL : ")).Parent!;
        Ui.Click(Item(main, "Tools"));
        Ui.Click(Item(main, "Status Bar"));
        Assert.False(status.Visible);
        Assert.False(Item(main, "Status Bar").Checked);
        Ui.Click(Item(main, "Status Bar"));
        Assert.True(status.Visible);
        // The toolbar is taken as the grandparent of that same image-only button.
        var toolbar = Ui.All<Button>(main).First(b => b.Image != null && b.Text == "").Parent!.Parent!;
        Ui.Click(Item(main, "Tool Bar"));
        Assert.False(toolbar.Visible);

        // Each of these items is expected to show a placeholder page with its title and the
        // empty-section text.
        foreach (var title in new[] { "Messages", "Exchange Time Schedule", "Configure 2FA" })
        {
            Ui.Click(Item(main, title));
            Assert.Contains(Ui.All<Label>(main), l => l.Text == title);
            Assert.Contains(Ui.All<Label>(main), l => l.Text.StartsWith("This section is empty for now."));
        }
        Ui.Click(Item(main, "File"));
        Ui.Click(Item(main, "Change Password"));
        Assert.Contains(Ui.All<Label>(main), l => l.Text == "Change Password");

        // Ui.NextDialog returns text from the dialog that the click raises, and that text is
        // checked for the expected word.
        Assert.Contains("About", Ui.NextDialog(() => Ui.Click(Item(main, "About"))));
        Assert.Contains("Connection", Ui.NextDialog(() => Ui.Click(Item(main, "Connected"))));
    });

    [Fact]
    public void ClientStartsOnMarketWatchWithTheReducedMenuAndLogsOut() => Ui.Run(() =>
    {
        using var main = Open("CLIENT1", "client123");
        Assert.Single(Ui.All<MarketWatchPage>(main));
        Assert.Empty(Ui.All<DashboardPage>(main));
        // A customer is expected to see none of these four groups; the name is passed as the
        // failure message.
        foreach (var hidden in new[] { "Dashboard", "Users", "Report", "Settings" })
            Assert.False(Item(main, hidden).Visible, hidden);
        Ui.Click(Item(main, "View"));
        Assert.False(Item(main, "Deleted Trades").Visible);
        Assert.True(Item(main, "Profit & Loss").Visible);

        Ui.Click(Item(main, "File"));
        Ui.Click(Item(main, "Logout"));
        // Logout is polled with Ui.Until because LoggedOut may become true only after the click
        // has returned.
        Assert.True(Ui.Until(() => main.LoggedOut));
    });

    [Fact]
    public void DashboardShowsTheServersFigures() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        var page = Ui.Find<DashboardPage>(main);
        // The first and last grids on the dashboard are taken as the market and users grids, so
        // the order of the controls matters.
        var market = Ui.All<DataGridView>(page).First();
        var users = Ui.All<DataGridView>(page).Last();
        Assert.True(Ui.Until(() => market.Rows.Count > 0 && users.Rows.Count > 0));

        using var api = new ApiClient(Ui.Server) { Token = Ui.SignIn("ADMIN", "admin123").Token };
        // Task.Run keeps the async call away from the UI thread's synchronization context while
        // .Result blocks until it finishes.
        using var doc = Task.Run(() => api.GetJsonAsync("api/dashboard-stats")).Result;
        var stats = DashboardData.Parse(doc.RootElement);
        // Cards are found by type name and their Value is read by reflection; card 0 must show
        // total users with no decimals and card 5 the total coin balance.
        var cards = Ui.All<CardPanel>(page).Where(c => c.GetType().Name == "KpiCard")
            .Select(c => (string)c.GetType().GetProperty("Value")!.GetValue(c)!).ToList();
        Assert.Equal(Draw.Money(stats.TotalUsers, 0), cards[0]);
        Assert.Equal(Draw.Money(stats.TotalCoinBalance), cards[5]);
        Assert.Equal(stats.Market.Select(m => m.Symbol), Ui.Rows(market).Select(r => r[0]));
        Assert.Equal(stats.Users.Select(u => u.Name), Ui.Rows(users).Select(r => r[0]));
    });

    [Fact]
    public void StatusBarShowsTheBookAndTheClockRuns() => Ui.Run(() =>
    {
        using var main = Open("ADMIN", "admin123");
        var totals = Ui.Find<Label>(main, l => l.Text.StartsWith("PL : "));
        // The clock is the sibling label whose text contains "/" followed by the current year.
        var clock = Ui.Find<Label>(totals.Parent!, l => l.Text.Contains("/" + DateTime.Now.Year));
        // Waits until the first book figures have replaced the zero balance.
        Assert.True(Ui.Until(() => !totals.Text.EndsWith("BAL : 0.00")));
        string first = totals.Text, time = clock.Text;
        // Within 30000 ms both the totals and the clock must change, which shows that both are
        // refreshed periodically.
        Assert.True(Ui.Until(() => totals.Text != first && clock.Text != time, 30000));
        // The totals label must end inside its parent's width.
        Assert.True(totals.Right < totals.Parent!.Width);

        using var api = new ApiClient(Ui.Server) { Token = Ui.SignIn("ADMIN", "admin123").Token };
        using var doc = Task.Run(() => api.GetJsonAsync("api/dashboard-stats")).Result;
        Assert.EndsWith("BAL : " + DashboardData.Parse(doc.RootElement).MyCoinBalance!.Value.ToString("0.00"), totals.Text);
    });
}
