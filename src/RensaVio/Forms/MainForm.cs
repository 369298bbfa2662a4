/*
 * Builds the main window shown after sign-in. It has a navy sidebar of collapsible menu groups, a
 * header, a toolbar and a status bar that can each be hidden, and a content panel that shows one
 * page at a time. Most menu clicks, toolbar buttons and keyboard shortcuts end in ShowPage, which
 * picks the page by its title, builds it from the shared ApiClient and Session, and disposes the
 * page it replaces; the dashboard is kept and only hidden. Client roles get a smaller menu, and
 * ClientMaySee filters each group's children whenever that group opens. A live quote hub and an
 * eight-second timer feed the status bar's P&L line. Layout steps that need the real, DPI-scaled
 * window size are collected in _relayout and run again on show, on resize and when the sidebar is
 * toggled.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

public sealed class MainForm : Form
{
    private readonly Session _session;
    /// <summary>
    /// One client for the whole window, carrying the session token. Every page and dialog built
    /// here receives this same instance, and it is disposed when the form closes.
    /// </summary>
    private readonly ApiClient _api;

    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Theme.Surface };
    /// <summary>
    /// 252 is the design width. Dpi.Apply scales it in the constructor, and the scaled width is
    /// then captured in _sidebarOpenWidth.
    /// </summary>
    private readonly Panel _sidebar = new() { Dock = DockStyle.Left, Width = 252, BackColor = Theme.Navy };
    /// <summary>
    /// The host scrolls. FitMenu sizes _menu, the panel inside it, to the total height of its
    /// visible items, so AutoScroll sees any overflow.
    /// </summary>
    private readonly Panel _menuHost = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Navy };
    private readonly Panel _menu = new() { BackColor = Theme.Navy };
    /// <summary>
    /// Assigned at the end of BuildSidebar, before anything reads it.
    /// </summary>
    private SidebarToggle _toggle = null!;
    private bool _sidebarOpen = true;
    /// <summary>
    /// The scaled width of the open sidebar, kept so that reopening restores it. While it is still
    /// zero, SetSidebarOpen falls back to S(252).
    /// </summary>
    private int _sidebarOpenWidth;

    private readonly List<SideMenuItem> _topItems = [];
    private readonly List<SideMenuItem> _fileChildren = [];
    private readonly Label _clock = new();
    /// <summary>
    /// Ticks once a second to refresh the clock label in the status bar.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly ToolTip _tips = new();
    private readonly List<SideMenuItem> _viewChildren = [];
    private readonly List<SideMenuItem> _usersChildren = [];
    private readonly List<SideMenuItem> _reportChildren = [];
    private readonly List<SideMenuItem> _settingsChildren = [];
    private readonly List<SideMenuItem> _toolsChildren = [];

    // Parents that own a dropdown, toggled and laid out as a unit.
    private SideMenuItem _users = null!, _report = null!, _settings = null!, _tools = null!;
    private SideMenuItem _statusBarItem = null!, _toolBarItem = null!;
    /// <summary>
    /// The single Notification Alert window. It is reused while it is not disposed, so repeated
    /// clicks bring the same window forward.
    /// </summary>
    private NotificationAlertForm? _alert;

    // Footer and toolbar chrome.
    private Panel _statusBar = null!, _toolbar = null!;
    /// <summary>
    /// Created in BuildStatusBar. PaintBookBar returns early until this label has a window handle.
    /// </summary>
    private Label _totals = null!;

    // The book barometer repaints on every quote update; the positions behind it
    // are refreshed every eight seconds.
    private readonly System.Windows.Forms.Timer _bookTimer = new() { Interval = 8000 };
    private LiveMarketHub? _quotes;
    private List<PositionGroup> _bookGroups = [];
    /// <summary>
    /// _bookPl is the server's book P&amp;L from the last good refresh, and _bookM2mSnap is the
    /// mark-to-market when that figure was pinned.
    /// </summary>
    private double _bookPl, _bookM2mSnap;
    /// <summary>
    /// Cleared on each good refresh, so the next paint records a new reference mark.
    /// </summary>
    private bool _bookM2mPinned;
    private double _bookRealised, _bookBrokerage, _bookBalance;
    /// <summary>
    /// True for staff roles. It makes PaintBookBar negate the summed mark.
    /// </summary>
    private bool _houseBook;
    /// <summary>
    /// Set for the length of a refresh, so that a timer tick arriving mid-refresh is dropped
    /// instead of running in parallel.
    /// </summary>
    private bool _bookBusy;

    /// <summary>
    /// Set only by DoLogoutAsync, just before Close. This lets the caller tell a logout apart from
    /// the user simply closing the window.
    /// </summary>
    public bool LoggedOut { get; private set; }

    /// <summary>
    /// Maps each dropdown parent to its children. OnTopClick uses it to tell groups from leaf
    /// items, and SetGroup walks it to open one group and close the rest.
    /// </summary>
    private readonly Dictionary<SideMenuItem, List<SideMenuItem>> _groups = [];

    // Keyboard shortcuts that open View pages, exactly as clicking them does.
    private readonly Dictionary<Keys, SideMenuItem> _shortcuts = [];

    private SideMenuItem _file = null!, _view = null!;

    /// <summary>
    /// Built lazily the first time the Analytics item is hovered or clicked.
    /// </summary>
    private ToolStripDropDown? _analyticsMenu;
    /// Panels that depend on the window or DPI, replayed after a resize and on show.
    private readonly List<Action> _relayout = [];
    /// <summary>
    /// Kept alive across page switches and disposed only when the form closes.
    /// </summary>
    private DashboardPage? _dashboard;
    /// <summary>
    /// False until Dpi.Apply has run in the constructor. After that, P scales design values instead
    /// of passing them through.
    /// </summary>
    private bool _scaled;
    /// <summary>
    /// Starts true, so ClientMaySee lets every title through until ApplyClientMenu reads the role.
    /// </summary>
    private bool _staffMenu = true;

    public MainForm(Session session)
    {
        _session = session;
        _api = new ApiClient(session.BaseUrl) { Token = session.Token };

        Text = $"BraraVan - {session.ServerName}";
        Font = Theme.Ui();
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1240, 780);
        MinimumSize = new Size(980, 600);
        BackColor = Theme.Surface;
        using (var logo = Icons.Make(IconKind.Logo, 32)) Icon = Icon.FromHandle(logo.GetHicon());

        // Added first on purpose. WinForms docks the last-added control first, so the header and
        // toolbar span the full width, the sidebar fits between the toolbar and the status bar,
        // and this fill panel takes what is left.
        Controls.Add(_content);

        BuildSidebar();
        Controls.Add(_sidebar);

        _statusBar = BuildStatusBar();
        _toolbar = BuildToolbar();
        Controls.Add(_statusBar);
        Controls.Add(_toolbar);
        Controls.Add(BuildHeader());

        // Size the shell in DPI space, then re-fit the two widths the layout owns.
        Dpi.Apply(this);
        _scaled = true;
        // Read after scaling, so collapsing and reopening the sidebar returns to the DPI-adjusted
        // width.
        _sidebarOpenWidth = _sidebar.Width;

        // Runs before the first page is shown. Staff land on the Dashboard; other roles, for whom
        // the Dashboard item is hidden, land on Market Watch.
        ApplyClientMenu();
        ShowPage(Session.IsDesktopStaff(_session.Role) ? "Dashboard" : "Market Watch");

        // Lay out panels that need the window's real size — at construction the form
        // still reports its pre-DPI dimensions.  Re-run once shown and on every resize.
        Shown += (_, _) => _relayout.ForEach(c => c());
        Resize += (_, _) => _relayout.ForEach(c => c());

        // Day/month/year with 12-hour time and an AM/PM designator.
        _timer.Tick += (_, _) => _clock.Text = DateTime.Now.ToString("dd/MM/yyyy h:mm:ss tt");
        _timer.Start();
        // Set once now, so the label is not blank during the first second.
        _clock.Text = DateTime.Now.ToString("dd/MM/yyyy h:mm:ss tt");

        _houseBook = Session.IsDesktopStaff(session.Role);
        // The hub is told when the token is "preview". RefreshBookBarAsync also skips server calls
        // for that token.
        _quotes = new LiveMarketHub(_api, session.Token == "preview");
        _quotes.Updated += PaintBookBar;
        // The busy flag in RefreshBookBarAsync drops ticks that land while a previous pull is
        // still running.
        _bookTimer.Tick += async (_, _) => await RefreshBookBarAsync();
        // A second Shown handler. Quotes and the eight-second timer start only once the window is
        // visible, and one refresh runs right away instead of waiting for the first tick.
        Shown += async (_, _) =>
        {
            _quotes.Start();
            _bookTimer.Start();
            await RefreshBookBarAsync();
        };
        // Teardown order: both timers stop first, PaintBookBar is unhooked before the hub is
        // disposed, and the API client goes last, after the dashboard that holds it.
        FormClosed += (_, _) =>
        {
            _timer.Stop();
            _bookTimer.Stop();
            if (_quotes is not null)
            {
                _quotes.Updated -= PaintBookBar;
                _quotes.Dispose();
            }
            _dashboard?.Dispose();
            _api.Dispose();
        };
    }

    /// <summary>
    /// Index 0 is Market Watch, the first entry of the View table in BuildSidebar.
    /// </summary>
    public void PreviewViewMenu() => OpenViewPage(_viewChildren[0]);

    /// <summary>
    /// These helpers open a page by its View title. First throws if that title is ever renamed in
    /// the table.
    /// </summary>
    public void PreviewLoginHistory() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "Login History"));

    /// <summary>
    /// Acts only when a Login History page is the page currently shown; otherwise it does nothing.
    /// </summary>
    public void PreviewLoginHistorySearch(string text) =>
        _content.Controls.OfType<LoginHistoryPage>().FirstOrDefault()?.PreviewSearch(text);

    public void ExportReportSelfTest(string folder) =>
        _content.Controls.OfType<ReportPageBase>().FirstOrDefault()?.ExportSelfTest(folder);

    public void PreviewMarketWatch() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "Market Watch"));

    public void PreviewOptionChain() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "Option Chain"));

    public void PreviewTrades() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "Trades"));

    public void PreviewOrders() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "Orders"));

    public void PreviewPositions() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "Positions"));

    public void PreviewDeletedTrades() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "Deleted Trades"));

    public void PreviewCfMargin() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "CF Margin On Users"));

    public void PreviewProfitLoss() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "Profit & Loss"));

    public void PreviewIntraday() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "Intraday History"));

    public void PreviewRejectionLog() =>
        OpenViewPage(_viewChildren.First(v => v.Text == "Rejection Log"));

    /// <summary>
    /// Does nothing if the dashboard has never been opened.
    /// </summary>
    public void SaveDashboardSnapshot(string path) => _dashboard?.SaveSnapshot(path);

    /// <summary>
    /// Scales a design value by the current DPI factor.
    /// </summary>
    private static int S(int v) => Dpi.S(v);

    /// Pre-DPI design metric, scaled — for values the window's size was not set from.
    private int P(int v) => _scaled ? S(v) : v;

    /// <summary>
    /// Builds the top navy bar: logo, product name, and a right-aligned label showing the user,
    /// role and server.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Theme.Navy };

        var logo = new PictureBox
        {
            Image = Icons.Make(IconKind.Logo, S(34)),
            SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(14, 10)
        };

        var title = new Label
        {
            Text = "BRARAVAN",
            ForeColor = Color.White,
            Font = Theme.Ui(15, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(56, 13)
        };

        // Shows the user's name, or the system id when no name is set.
        var who = new Label
        {
            Text = $"{(string.IsNullOrWhiteSpace(_session.Name) ? _session.SystemId : _session.Name)}  ·  {_session.RoleLabel}  ·  {_session.ServerName}",
            ForeColor = Color.FromArgb(190, 203, 222),
            Font = Theme.Ui(9.5f),
            AutoSize = true
        };
        // Keeps the label 18 scaled pixels from the right edge. It is listed in _relayout because
        // the header's width at construction is still the pre-DPI width.
        void PlaceWho() => who.Location = new Point(header.Width - who.PreferredWidth - S(18), S(18));
        header.Resize += (_, _) => PlaceWho();
        _relayout.Add(PlaceWho);

        header.Controls.AddRange(new Control[] { logo, title, who });
        return header;
    }

    private Panel BuildToolbar()
    {
        // Flat white bar with a bottom rule — borderless toolbar buttons sit on it.
        var bar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 50,
            BackColor = Color.FromArgb(250, 251, 252)
        };
        // Draws a one-pixel rule along the bottom edge.
        bar.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
        };

        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(10, 6, 0, 0),
            BackColor = Color.Transparent
        };

        // Staff get three extra account buttons after the five shown to every role.
        var buttons = Session.IsDesktopStaff(_session.Role)
            ? new[]
            {
                (IconKind.Transfer, "Market Watch"),
                (IconKind.Connect, "Option Chain"),
                (IconKind.BookGreen, "Trades"),
                (IconKind.BookOrange, "Orders"),
                (IconKind.Chart, "Positions"),
                (IconKind.UserStar, "Create User"),
                (IconKind.UserSearch, "Search User"),
                (IconKind.UserInfo, "StatusWise Users")
            }
            : new[]
            {
                (IconKind.Transfer, "Market Watch"),
                (IconKind.Connect, "Option Chain"),
                (IconKind.BookGreen, "Trades"),
                (IconKind.BookOrange, "Orders"),
                (IconKind.Chart, "Positions")
            };
        // Each button's title is both its tooltip and the key OpenToolbarPage routes on.
        foreach (var (icon, title) in buttons)
        {
            // The image is made at a scaled size directly, while the button's size and margin are
            // design values.
            var b = new Button
            {
                Image = Icons.Make(icon, S(28)),
                Size = new Size(40, 38),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                Margin = new Padding(2, 0, 2, 0),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(225, 236, 248);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(205, 224, 245);
            _tips.SetToolTip(b, title);
            b.Click += (_, _) => OpenToolbarPage(title);
            row.Controls.Add(b);
        }

        bar.Controls.Add(row);
        return bar;
    }

    /// <summary>
    /// Creates every sidebar item, wires each one's click to its group's opener, fills _groups, and
    /// stacks everything into _menu in display order.
    /// </summary>
    private void BuildSidebar()
    {
        var topNames = new[] { "File", "Dashboard", "View", "Users", "Report", "Settings", "Tools" };
        var tops = new List<SideMenuItem>();
        foreach (var name in topNames)
        {
            var item = new SideMenuItem(name);
            item.Click += (_, _) => OnTopClick(item);
            tops.Add(item);
            _topItems.Add(item);
        }

        // These indexes follow the order of topNames. Dashboard, at index 1, is the only top item
        // without a dropdown, so OnTopClick sends it straight to ShowPage.
        _file = tops[0]; _file.HasSubMenu = true;
        _view = tops[2]; _view.HasSubMenu = true;
        _users = tops[3]; _users.HasSubMenu = true;
        _report = tops[4]; _report.HasSubMenu = true;
        _settings = tops[5]; _settings.HasSubMenu = true;
        _tools = tops[6]; _tools.HasSubMenu = true;

        // Children start hidden. SetGroup makes them visible when their parent opens.
        var connected = new SideMenuItem("Connected", true)
        {
            DotColor = Theme.Up,
            Visible = false
        };
        connected.Click += (_, _) => MessageBox.Show(this,
            $"Connected to {_session.ServerName}\r\n{_session.BaseUrl}",
            "Connection", MessageBoxButtons.OK, MessageBoxIcon.Information);

        var about = new SideMenuItem("About", true) { Visible = false };
        about.Click += (_, _) =>
        {
            using var dlg = new AboutForm();
            dlg.ShowDialog(this);
        };

        var changePassword = new SideMenuItem("Change Password", true) { Visible = false };
        changePassword.Click += (_, _) => ShowPage("Change Password");

        var logout = new SideMenuItem("Logout", true) { Visible = false };
        logout.Click += async (_, _) => await DoLogoutAsync();

        _fileChildren.AddRange(new SideMenuItem[] { connected, about, changePassword, logout });

        // One scaled icon size shared by every child row.
        var iconSize = S(20);
        // Title, icon, shortcut text and key for each View page. Keys.None marks an entry with no
        // shortcut.
        var viewNames = new (string Title, IconKind? Icon, string Shortcut, Keys Key)[]
        {
            ("Market Watch", IconKind.Transfer, "Ctrl+M", Keys.Control | Keys.M),
            ("Option Chain", IconKind.Connect, "Ctrl+O", Keys.Control | Keys.O),
            ("Trades", IconKind.BookGreen, "F3", Keys.F3),
            ("Orders", IconKind.BookOrange, "F4", Keys.F4),
            ("Positions", IconKind.Chart, "F6", Keys.F6),
            ("Deleted Trades", IconKind.DeletedTrades, "", Keys.None),
            ("CF Margin On Users", null, "", Keys.None),
            ("Profit & Loss", IconKind.ProfitLoss, "", Keys.None),
            ("Intraday History", IconKind.IntradayHistory, "", Keys.None),
            ("Rejection Log", IconKind.RejectionLog, "", Keys.None),
            ("Login History", IconKind.LoginHistory, "", Keys.None)
        };
        foreach (var (title, icon, shortcut, keys) in viewNames)
        {
            // An entry with no icon gets an empty bitmap of the same size, so its text lines up
            // with its siblings.
            var child = new SideMenuItem(title, true)
            {
                Visible = false,
                Shortcut = shortcut,
                Icon = icon is { } iconKind ? Icons.Make(iconKind, iconSize) : new Bitmap(iconSize, iconSize)
            };
            child.Click += (_, _) => OpenViewPage(child);
            _viewChildren.Add(child);
            // Only entries with a key are registered, so Ctrl+M, Ctrl+O, F3, F4 and F6 are the
            // only shortcuts.
            if (keys != Keys.None) _shortcuts[keys] = child;
        }

        // Users carries every account screen.  Search User is a window on top of the
        // client — handled in the child's click, not routed as a page.
        foreach (var (name, icon) in new (string, IconKind)[]
                 { ("Create User", IconKind.UserStar), ("User List", IconKind.UserList),
                   ("Search User", IconKind.UserSearch), ("StatusWise Users", IconKind.UserInfo) })
        {
            var u = new SideMenuItem(name, true) { Visible = false, Icon = Icons.Make(icon, iconSize) };
            u.Click += (_, _) => OpenUsersPage(u);
            _usersChildren.Add(u);
        }

        // Every Report child is a page with its own controls.
        foreach (var (name, icon, flyout) in new (string, IconKind, bool)[]
                 { ("User Wise Position", IconKind.UserWisePosition, false),
                   ("Manage Trades", IconKind.ManageTrades, false),
                   ("Trade Account", IconKind.TradeAccount, false),
                   ("Settlement", IconKind.Settlement, false),
                   ("Account Summary", IconKind.AccountSummary, false),
                   ("Bill Generate", IconKind.BillGenerate, false),
                   ("% Open Position", IconKind.OpenPositionPct, false),
                   ("Weekly Admin", IconKind.WeeklyAdmin, false),
                   ("Trade Margin", IconKind.TradeMargin, false),
                   ("Script Master", IconKind.ScriptMaster, false),
                   ("Scriptwise P&L Summary", IconKind.ScriptPl, false),
                   ("Userwise P&L Summary", IconKind.UserPl, false),
                   ("Analytics", IconKind.Analytics, true),
                   ("User Logs New", IconKind.UserLogs, false),
                   ("Script Buffer Limit", IconKind.ScriptBuffer, false) })
        {
            var r = new SideMenuItem(name, true) { Visible = false, Icon = Icons.Make(icon, iconSize), Flyout = flyout };
            // Analytics opens a flyout of its own. It opens on hover as well as on click, and
            // never goes through OpenReportPage.
            if (flyout)
            {
                r.Click += (_, _) => ShowAnalyticsFlyout(r);
                r.MouseEnter += (_, _) => ShowAnalyticsFlyout(r);
            }
            else r.Click += (_, _) => OpenReportPage(r);
            _reportChildren.Add(r);
        }

        var alert = new SideMenuItem("Notification Alert", true)
        {
            Visible = false,
            Icon = Icons.Make(IconKind.Bell, iconSize)
        };
        // Settings has this one child, so a click on it always opens the alert window.
        alert.Click += (_, _) => OpenSettingsItem(alert);
        _settingsChildren.Add(alert);

        // A single empty bitmap, shared as the icon of three Tools rows.
        var blank = new Bitmap(iconSize, iconSize);
        // Checked to start with, since both bars are visible when the window opens.
        _statusBarItem = new SideMenuItem("Status Bar", true)
        {
            Visible = false,
            Icon = blank,
            Checked = true
        };
        _toolBarItem = new SideMenuItem("Tool Bar", true)
        {
            Visible = false,
            Icon = blank,
            Checked = true
        };
        var messages = new SideMenuItem("Messages", true) { Visible = false, Icon = Icons.Make(IconKind.Message, iconSize) };
        var tradingTime = new SideMenuItem("Exchange Time Schedule", true) { Visible = false, Icon = blank };
        var mfa = new SideMenuItem("Configure 2FA", true) { Visible = false, Icon = Icons.Make(IconKind.Shield, iconSize) };
        // Every Tools child goes through OpenToolsItem, which treats the two bar switches
        // differently from the other three items.
        foreach (var child in new[] { _statusBarItem, _toolBarItem, messages, tradingTime, mfa })
        {
            child.Click += (_, _) => OpenToolsItem(child);
            _toolsChildren.Add(child);
        }

        _groups[_file] = _fileChildren;
        _groups[_view] = _viewChildren;
        _groups[_users] = _usersChildren;
        _groups[_report] = _reportChildren;
        _groups[_settings] = _settingsChildren;
        _groups[_tools] = _toolsChildren;

        // Insert in reverse so the natural order ends up top to bottom.
        var all = new List<Control>() { tops[0] };
        all.AddRange(_fileChildren);
        all.Add(tops[1]);
        all.Add(tops[2]);
        all.AddRange(_viewChildren);
        all.Add(tops[3]);
        all.AddRange(_usersChildren);
        all.Add(tops[4]);
        all.AddRange(_reportChildren);
        all.Add(tops[5]);
        all.AddRange(_settingsChildren);
        all.Add(tops[6]);
        all.AddRange(_toolsChildren);
        // Walking the list backwards puts File at the end of _menu.Controls.
        for (int i = all.Count - 1; i >= 0; i--) _menu.Controls.Add(all[i]);

        // The menu scrolls inside its host so an expanded group never spills off the
        // footer.
        _menuHost.Controls.Add(_menu);
        // The menu panel must follow the host's width and recount its height when the host
        // resizes.
        _menuHost.Resize += (_, _) => FitMenu();
        _sidebar.Controls.Add(_menuHost);
        FitMenu();
        _relayout.Add(FitMenu);

        // A dark rule along the sidebar's right edge.
        _sidebar.Paint += (_, e) =>
        {
            using var rule = new Pen(Color.FromArgb(10, 16, 28));
            e.Graphics.DrawLine(rule, _sidebar.Width - 1, 0, _sidebar.Width - 1, _sidebar.Height);
        };

        // Docked to the bottom of the sidebar so it stays put below the scrolling menu host.
        _toggle = new SidebarToggle { Dock = DockStyle.Bottom, Height = 42 };
        _toggle.Click += (_, _) => SetSidebarOpen(!_sidebarOpen);
        _tips.SetToolTip(_toggle, "Hide menu");
        _sidebar.Controls.Add(_toggle);
    }

    /// <summary>
    /// For client roles, hides the Users, Report and Settings groups and the Dashboard item. File,
    /// View and Tools stay, with their children filtered further by ClientMaySee.
    /// </summary>
    private void ApplyClientMenu()
    {
        _staffMenu = Session.IsDesktopStaff(_session.Role);
        // Staff keep the full menu.
        if (_staffMenu) return;

        foreach (var item in new[] { _users, _report, _settings })
        {
            item.Visible = false;
        }
        var dashboard = _topItems.Find(t => t.Text == "Dashboard");
        if (dashboard is not null) dashboard.Visible = false;
        FitMenu();
    }

    /// <summary>
    /// An allow-list of child titles for client roles. A title not listed, such as "Deleted
    /// Trades", stays hidden even when its group opens.
    /// </summary>
    private bool ClientMaySee(string title)
    {
        if (_staffMenu) return true;
        return title is "Connected" or "Positions" or "About" or "Change Password" or "Logout"
            or "Trades" or "Orders" or "Market Watch" or "Option Chain" or "Profit & Loss"
            or "Configure 2FA" or "Intraday History" or "Status Bar" or "Tool Bar" or "Messages"
            or "Exchange Time Schedule";
    }

    /// <summary>
    /// Switches the sidebar between full width with the scrolling menu, and a narrow strip of S(42)
    /// that holds only the toggle.
    /// </summary>
    private void SetSidebarOpen(bool open)
    {
        _sidebarOpen = open;

        _tips.SetToolTip(_toggle, open ? "Hide menu" : "Show menu");
        _toggle.PointLeft = open;
        if (open)
        {
            _toggle.Dock = DockStyle.Bottom;
            _toggle.Height = S(42);
            // Falls back to the scaled design width if no open width has been captured yet.
            _sidebar.Width = _sidebarOpenWidth > 0 ? _sidebarOpenWidth : S(252);
            _menuHost.Visible = true;
            _menuHost.AutoScroll = true;
            FitMenu();
        }
        else
        {
            // Scrolling is turned off before the host is hidden, and FitMenu returns early while
            // the sidebar is closed.
            _menuHost.AutoScroll = false;
            _menuHost.Visible = false;
            _toggle.Dock = DockStyle.Fill;
            // The toggle fills this strip, so the whole collapsed sidebar acts as the reopen
            // button.
            _sidebar.Width = S(42);
        }
        _toggle.Invalidate();
        // The content area's width has changed, so header, footer and menu placements are run
        // again.
        _relayout.ForEach(a => a());
    }

    public void PreviewSidebarCollapsed() => SetSidebarOpen(false);

    /// <summary>
    /// A group parent toggles its dropdown. Dashboard is the only other top item, and it is
    /// selected and shown as a page.
    /// </summary>
    private void OnTopClick(SideMenuItem item)
    {
        if (_groups.TryGetValue(item, out _))
        {
            // Re-reads the bar states before the Tools group opens, so its check marks match the
            // bars as they are now.
            if (item == _tools) SyncToolChecks();
            SetGroup(item, !item.Expanded);
            return;
        }

        ClearSelection();
        item.Selected = true;
        ShowPage(item.Text);
    }

    /// Opens one dropdown and shuts the rest, so only one branch of the menu is ever
    /// open at a time.
    private void SetGroup(SideMenuItem parent, bool open)
    {
        // Example: clicking an open View calls this with open false, so every group, View
        // included, ends up collapsed.
        foreach (var (owner, items) in _groups)
        {
            var show = owner == parent && open;
            owner.Expanded = show;
            // A child shows only if its group is the one opening and the role may see its title.
            foreach (var child in items) child.Visible = show && ClientMaySee(child.Text);
            owner.Invalidate();
        }
        FitMenu();
    }

    /// <summary>
    /// Sizes the menu panel to the sum of its visible items' heights, so the host scrolls only when
    /// that sum exceeds its own height. For example, seven 40-pixel top items with nothing open
    /// give a 280-pixel menu.
    /// </summary>
    private void FitMenu()
    {
        // While the sidebar is collapsed the host is hidden, so measuring is skipped;
        // SetSidebarOpen calls this again when it reopens.
        if (!_sidebarOpen) return;

        int h = 0;
        foreach (Control c in _menu.Controls)
        {
            if (c.Visible) h += c.Height;
        }
        // A minimum of 1 keeps the bounds valid when nothing is visible or the host has no width
        // yet.
        _menu.SetBounds(0, 0, Math.Max(1, _menuHost.ClientSize.Width), Math.Max(1, h));
    }

    /// <summary>
    /// Clears selection on every top item and on the children of View, Users, Report, Settings and
    /// Tools.
    /// </summary>
    private void ClearSelection()
    {
        foreach (var t in _topItems) t.Selected = false;
        foreach (var c in _viewChildren.Concat(_usersChildren).Concat(_reportChildren).Concat(_settingsChildren).Concat(_toolsChildren))
            c.Selected = false;
    }

    /// <summary>
    /// Opens the Users group and shows the chosen page. Search User opens a separate window instead
    /// and changes neither the selection nor the content.
    /// </summary>
    private void OpenUsersPage(SideMenuItem sub)
    {
        if (sub.Text == "Search User")
        {
            // A window rather than a page: the criteria stay usable next to the list.
            SetGroup(_users, true);
            SearchUserForm.ShowFor(this, _api, _session);
            return;
        }
        SetGroup(_users, true);
        ClearSelection();
        sub.Selected = true;
        ShowPage(sub.Text);
    }

    public void PreviewUsersMenu() => OpenUsersPage(_usersChildren[0]);

    /// <summary>
    /// Returns quietly if no Create User page ended up in the content panel.
    /// </summary>
    public void PreviewCreateUser(bool master, bool bottom)
    {
        OpenUsersPage(_usersChildren[0]);
        if (_content.Controls.OfType<CreateUserPage>().FirstOrDefault() is not { } page) return;
        page.PreviewSetType(master);
        if (bottom) page.PreviewScrollToEnd();
    }

    public void PreviewUserList() =>
        OpenUsersPage(_usersChildren.First(c => c.Text == "User List"));

    public void PreviewStatusWise() =>
        OpenUsersPage(_usersChildren.First(c => c.Text == "StatusWise Users"));

    /// <summary>
    /// Builds and fills the form without showing it. The caller owns the returned instance.
    /// </summary>
    public SearchUserForm PreviewSearchUser()
    {
        var form = new SearchUserForm(_api, _session);
        form.FillPreview();
        return form;
    }

    public void PreviewWeeklyAdmin() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Weekly Admin"));

    public void PreviewScriptMaster() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Script Master"));

    public void PreviewScriptwisePl() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Scriptwise P&L Summary"));

    public void PreviewUserwisePl() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Userwise P&L Summary"));

    public void PreviewTradeMargin() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Trade Margin"));

    public void PreviewBillGenerate() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Bill Generate"));

    public void PreviewOpenPositionPct() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "% Open Position"));

    public void PreviewSettlement() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Settlement"));

    public void PreviewAccountSummary() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Account Summary"));

    public void PreviewTradeAccount() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Trade Account"));

    public void PreviewManageTrades() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Manage Trades"));

    public void PreviewUserWisePosition() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "User Wise Position"));

    public void PreviewAnalyticsMenu()
    {
        SetGroup(_report, true);
        var analytics = _reportChildren.First(c => c.Text == "Analytics");
        _sidebar.ScrollControlIntoView(analytics);
        ShowAnalyticsFlyout(analytics);
    }

    public void PreviewAnalyticsIp() => OpenAnalyticsPage("Analytics IP base");
    public void PreviewTradeReport() => OpenAnalyticsPage("Trade Report");

    /// <summary>
    /// Does nothing while the item is hidden inside a closed group, or while the menu is already
    /// open, so repeated MouseEnter events do not show it again.
    /// </summary>
    private void ShowAnalyticsFlyout(SideMenuItem item)
    {
        if (!item.Visible) return;
        _analyticsMenu ??= BuildAnalyticsMenu();
        if (_analyticsMenu.Visible) return;
        // Placed just inside the item's right edge, so the flyout touches the row it came from.
        _analyticsMenu.Show(item, new Point(item.Width - S(2), 0));
    }

    private ToolStripDropDown BuildAnalyticsMenu()
    {
        var menu = new ToolStripDropDown
        {
            AutoClose = true,
            Padding = new Padding(2),
            Font = Theme.Ui()
        };
        menu.Renderer = new ToolStripProfessionalRenderer(new AnalyticsMenuColors());
        foreach (var title in new[] { "Analytics IP base", "Trade Report" })
        {
            var item = new ToolStripMenuItem(title)
            {
                AutoSize = true,
                Padding = new Padding(10, 4, 28, 4),
                ForeColor = Color.Black
            };
            // The flyout closes before the page is built.
            item.Click += (_, _) =>
            {
                menu.Close();
                OpenAnalyticsPage(title);
            };
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>
    /// Selects the Analytics row while one of its sub-pages is shown, because those sub-pages have
    /// no sidebar rows of their own.
    /// </summary>
    private void OpenAnalyticsPage(string title)
    {
        var analytics = _reportChildren.First(c => c.Text == "Analytics");
        SetGroup(_report, true);
        ClearSelection();
        analytics.Selected = true;
        ShowPage(title);
    }

    public void PreviewUserLogs() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "User Logs New"));

    public void PreviewScriptBuffer() =>
        OpenReportPage(_reportChildren.First(c => c.Text == "Script Buffer Limit"));

    public NotificationAlertForm PreviewNotificationAlert() => new(_api, _session);

    public void PreviewSettingsMenu()
    {
        SetGroup(_settings, true);
        _sidebar.ScrollControlIntoView(_settingsChildren[^1]);
    }

    private void OpenSettingsItem(SideMenuItem sub)
    {
        SetGroup(_settings, true);
        ClearSelection();
        sub.Selected = true;
        OpenNotificationAlert();
    }

    /// <summary>
    /// Brings an existing, undisposed alert window forward instead of opening a second one. A new
    /// one is shown owned by this form.
    /// </summary>
    private void OpenNotificationAlert()
    {
        if (_alert is { IsDisposed: false })
        {
            _alert.Activate();
            return;
        }
        _alert = new NotificationAlertForm(_api, _session);
        _alert.Show(this);
    }

    public void PreviewToolsMenu()
    {
        SyncToolChecks();
        SetGroup(_tools, true);
        _sidebar.ScrollControlIntoView(_toolsChildren[^1]);
    }

    /// Keeps the two checkboxes in step with what the user can see right now.
    private void SyncToolChecks()
    {
        _statusBarItem.Checked = _statusBar.Visible;
        _toolBarItem.Checked = _toolbar.Visible;
    }

    /// <summary>
    /// Keeps the Tools group open. Messages, Exchange Time Schedule and Configure 2FA go to
    /// ShowPage by title.
    /// </summary>
    private void OpenToolsItem(SideMenuItem sub)
    {
        SetGroup(_tools, true);

        // The two chrome bars are switches, not destinations: flipping one does not
        // move the user.
        if (sub == _statusBarItem)
        {
            _statusBar.Visible = !_statusBar.Visible;
            sub.Checked = _statusBar.Visible;
            return;
        }
        if (sub == _toolBarItem)
        {
            _toolbar.Visible = !_toolbar.Visible;
            sub.Checked = _toolbar.Visible;
            return;
        }

        ClearSelection();
        sub.Selected = true;
        ShowPage(sub.Text);
    }

    public void PreviewReportMenu()
    {
        OpenReportPage(_reportChildren[0]);
        // Scroll to the last child so the full dropdown renders in the preview.
        _sidebar.ScrollControlIntoView(_reportChildren[^1]);
    }

    private void OpenReportPage(SideMenuItem sub)
    {
        SetGroup(_report, true);
        ClearSelection();
        sub.Selected = true;
        ShowPage(sub.Text);
    }

    /// <summary>
    /// Looks the title up among the View children first, then the Users children, so the toolbar
    /// selects the same rows a sidebar click would. A Search User button therefore opens the search
    /// window. Any other title goes straight to ShowPage.
    /// </summary>
    private void OpenToolbarPage(string title)
    {
        var viewChild = _viewChildren.Find(v => v.Text == title);
        if (viewChild is not null)
        {
            OpenViewPage(viewChild);
            return;
        }
        var userChild = _usersChildren.Find(u => u.Text == title);
        if (userChild is not null)
        {
            OpenUsersPage(userChild);
            return;
        }
        ShowPage(title);
    }

    private void OpenViewPage(SideMenuItem sub)
    {
        SetGroup(_view, true);
        ClearSelection();
        sub.Selected = true;
        ShowPage(sub.Text);
    }

    /// <summary>
    /// The key must match exactly, modifiers included. Ctrl+M opens Market Watch, but Ctrl+Shift+M
    /// does not. A matched key is consumed and goes no further.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_shortcuts.TryGetValue(keyData, out var item))
        {
            OpenViewPage(item);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// The arrow button that collapses and reopens the sidebar.
    private sealed class SidebarToggle : Control
    {
        /// <summary>
        /// True while the pointer is over the control. It lightens the background and brightens the
        /// arrow.
        /// </summary>
        private bool _hover;

        /// Whether the arrow points left (the sidebar is open).
        public bool PointLeft { get; set; } = true;

        public SidebarToggle()
        {
            Cursor = Cursors.Hand;
            BackColor = Theme.Navy;
            // Painted entirely in OnPaint with double buffering, and repainted on every resize so
            // the arrow stays centred.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(_hover ? Theme.NavyLight : Theme.Navy);

            // While the sidebar is open, a dark rule runs along the top edge.
            if (PointLeft)
            {
                using var rule = new Pen(Color.FromArgb(10, 16, 28));
                g.DrawLine(rule, 0, 0, Width, 0);
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The scale never drops below 1, so the arrow and pen do not shrink below design size.
            var scale = Math.Max(1, Dpi.K);
            using var pen = new Pen(_hover ? Color.White : Color.FromArgb(186, 202, 224),
                Math.Max(1.8f, 2f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            var cx = Width / 2;
            var cy = Height / 2;
            // Example at a scale of 1.5: r is 9 and r/2 is 4, so a left-pointing arrow runs from
            // (cx+4, cy-9) to (cx-4, cy) to (cx+4, cy+9).
            var r = (int)(6f * scale);
            var pts = PointLeft
                ? new[] { new Point(cx + r / 2, cy - r), new Point(cx - r / 2, cy), new Point(cx + r / 2, cy + r) }
                : new[] { new Point(cx - r / 2, cy - r), new Point(cx + r / 2, cy), new Point(cx - r / 2, cy + r) };
            g.DrawLines(pen, pts);
        }
    }

    /// Colours for the drop-down: white margin, blue-grey highlight.
    private sealed class AnalyticsMenuColors : ProfessionalColorTable
    {
        private static readonly Color Highlight = Color.FromArgb(186, 214, 244);

        public override Color MenuItemSelected => Highlight;
        public override Color MenuItemSelectedGradientBegin => Highlight;
        public override Color MenuItemSelectedGradientEnd => Highlight;
        public override Color MenuItemBorder => Highlight;
        public override Color ToolStripDropDownBackground => Color.White;
        public override Color ImageMarginGradientBegin => Color.White;
        public override Color ImageMarginGradientMiddle => Color.White;
        public override Color ImageMarginGradientEnd => Color.White;
        public override Color MenuBorder => Color.FromArgb(170, 170, 170);
    }

    /// <summary>
    /// If LogoutAsync throws, the flag is never set and Close is never reached.
    /// </summary>
    private async Task DoLogoutAsync()
    {
        await _api.LogoutAsync();
        LoggedOut = true;
        Close();
    }

    // ---------------------------------------------------------------- footer bar

    /// Pulls the live figures from the API and stores them, then repaints the
    /// barometer.  Skips while the last pull is still in flight.
    private async Task RefreshBookBarAsync()
    {
        // Also skipped in preview sessions and once the form is disposed.
        if (_bookBusy || IsDisposed || string.Equals(_session.Token, "preview", StringComparison.Ordinal))
            return;
        _bookBusy = true;
        try
        {
            using var posJson = await _api.GetJsonAsync("api/trade/all-positions");
            var positions = PositionData.Parse(posJson.RootElement);
            // While the server reports positions as warming, the previous groups, P&L, realised
            // and brokerage figures are kept. The balance is still refreshed below.
            if (!positions.Warming)
            {
                _bookGroups = positions.Groups;
                // A missing book total keeps the last P&L, but the mark is still unpinned.
                if (positions.BookTotal is { } bt) _bookPl = bt;
                // Unpinning makes the next PaintBookBar record the current mark as the new
                // reference for _bookPl.
                _bookM2mPinned = false;
                _bookRealised = positions.Realised;
                _bookBrokerage = positions.Brokerage;
                // Has the hub track quotes for the symbols in the new groups.
                _quotes?.TrackPositions(_bookGroups);
            }
            using var statsJson = await _api.GetJsonAsync("api/dashboard-stats");
            var stats = DashboardData.Parse(statsJson.RootElement);

            // The bar shows the user's own wallet balance; the aggregate is only
            // a fallback for an account that has none of its own.
            _bookBalance = stats.MyCoinBalance ?? 0;
            // Example: MyCoinBalance null becomes 0, which is under 1e-7, so the total coin
            // balance is shown instead.
            if (Math.Abs(_bookBalance) < 1e-7) _bookBalance = stats.TotalCoinBalance;
            PaintBookBar();
        }
        catch (Exception) { }
        finally { _bookBusy = false; }
    }

    /// Recomputes P&L and the mark-to-market against the current LTPs and prints
    /// the book line.  BAL is the wallet total the server reports for the
    /// logged-in account.
    private void PaintBookBar()
    {
        // Quote updates can arrive before the footer label has a handle or after the form is gone.
        if (IsDisposed || !_totals.IsHandleCreated) return;

        // Staff see the house side of the book, so the mark is negated.
        var m2m = _bookGroups
            .Select(g => g.WithLiveQuote(_quotes?.Find(g.Exchange,
                g.ScriptSymbol.Length > 0 ? g.ScriptSymbol : g.BareSymbol, g.InstrumentKey)))
            .Sum(g => g.Pl);
        if (_houseBook) m2m = -m2m;

        // The reference is pinned on the first paint after each refresh, so P&L moves
        // from the server's figure by the change in the mark since then.
        if (!_bookM2mPinned) { _bookM2mSnap = m2m; _bookM2mPinned = true; }
        // Example: the server's P&L was 1000 when the mark was pinned at 200. When the mark moves
        // to 250, the line shows 1050.
        var pl = _bookPl + (m2m - _bookM2mSnap);

        // Invariant formatting keeps the decimal point a period whatever the machine's culture.
        _totals.Text = FormattableString.Invariant($"PL : {pl:0.00}      M2M : {m2m:0.00}      REAL : {_bookRealised:0.00}      BK : {_bookBrokerage:0.00}      BAL : {_bookBalance:0.00}");
        // Anything that rounds to 0.00 is shown in the neutral colour; otherwise the text is
        // green-up for profit and red-down for loss.
        _totals.ForeColor = Math.Abs(pl) < 0.005
            ? Theme.TextDark
            : (pl > 0 ? Theme.Up : Theme.Down);
    }

    /// <summary>
    /// Builds the footer: clock on the left, version centred, the P&amp;L line and a status dot on
    /// the right.
    /// </summary>
    private Panel BuildStatusBar()
    {
        var bar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 34,
            BackColor = Color.White
        };
        // Draws a one-pixel rule along the top edge.
        bar.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0);
        };

        _clock.AutoSize = true;
        _clock.Font = Theme.Ui(10, FontStyle.Bold);
        _clock.Location = new Point(12, 7);

        var version = new Label
        {
            Text = AppInfo.VersionLabel,
            AutoSize = true,
            Font = Theme.Ui(10, FontStyle.Bold)
        };

        // Starts with zeros, so the footer lays out at a realistic width before the first refresh.
        _totals = new Label
        {
            Text = "PL : 0.00      M2M : 0.00      REAL : 0.00      BK : 0.00      BAL : 0.00",
            AutoSize = true,
            Font = Theme.Ui(10, FontStyle.Bold)
        };

        var dot = new Panel { Size = new Size(12, 12), BackColor = Theme.Up };
        dot.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Clear the surround so the cell reads as one circle.
            e.Graphics.Clear(Color.White);
            using var brush = new SolidBrush(Theme.Up);
            e.Graphics.FillEllipse(brush, 0, 0, 11, 11);
        };
        dot.BackColor = Color.White;

        // Centres the version, pins the dot to the right edge, and right-aligns the totals just
        // left of the dot.
        void PlaceFooter()
        {
            version.Location = new Point((bar.Width - version.PreferredWidth) / 2, S(7));
            dot.Location = new Point(bar.Width - dot.Width - S(12), S(11));
            _totals.Location = new Point(dot.Left - _totals.PreferredWidth - S(14), S(7));
        }

        bar.Controls.AddRange(new Control[] { _clock, version, _totals, dot });
        bar.Resize += (_, _) => PlaceFooter();
        // The totals change width as the figures grow or shrink, so they are placed again after
        // every repaint of the book line.
        _totals.TextChanged += (_, _) => PlaceFooter();
        _relayout.Add(PlaceFooter);

        return bar;
    }

    /// <summary>
    /// Replaces whatever is in the content panel with the page named by title. Titles with no
    /// matching page get a heading and a short notice instead.
    /// </summary>
    private void ShowPage(string title)
    {
        // Layout stays suspended until the new page is in place. Each branch below resumes it
        // before returning.
        _content.SuspendLayout();

        // Remove the old page; the dashboard is only hidden so it can be shown again.
        // Mono leaves the focus on a removed page, and keys then never reach the form: keep it on the panel.
        if (_content.ContainsFocus) _content.Focus();
        // Copied to a list first, because controls are removed from the collection while it is
        // being walked.
        foreach (var old in _content.Controls.Cast<Control>().ToList())
        {
            _content.Controls.Remove(old);
            if (old == _dashboard) old.Visible = false;
            else old.Dispose();
        }

        // The dashboard instance is reused, so its state survives switching away and back.
        if (title == "Dashboard")
        {
            _dashboard ??= new DashboardPage(_api, _session);
            _dashboard.Visible = true;
            _content.Controls.Add(_dashboard);
            _content.ResumeLayout();
            foreach (var t in _topItems) t.Selected = t.Text == title;
            return;
        }

        // Each call builds a fresh page, and Positions, User Wise Position and Market Watch also
        // get the shared quote hub. User List is given a callback that opens a sibling Users page
        // by title. Null means no page exists for this title.
        Control? page = title switch
        {
            "Login History" => new LoginHistoryPage(_api, _session),
            "Rejection Log" => new RejectionLogPage(_api, _session),
            "Intraday History" => new IntradayHistoryPage(_api, _session),
            "Profit & Loss" => new ProfitLossPage(_api, _session),
            "Deleted Trades" => new DeletedTradesPage(_api, _session),
            "Positions" => new PositionsPage(_api, _session, _quotes),
            "Orders" => new OrdersPage(_api, _session),
            "Trades" => new TradesPage(_api, _session),
            "CF Margin On Users" => new CfMarginUsersPage(_api, _session),
            "User Wise Position" => new UserWisePositionPage(_api, _session, _quotes),
            "Manage Trades" => new ManageTradesPage(_api, _session),
            "Trade Account" => new TradeAccountPage(_api, _session),
            "Settlement" => new SettlementPage(_api, _session),
            "Account Summary" => new AccountSummaryPage(_api, _session),
            "Bill Generate" => new BillGeneratePage(_api, _session),
            "% Open Position" => new OpenPositionPctPage(_api, _session),
            "Weekly Admin" => new WeeklyAdminPage(_api, _session),
            "Trade Margin" => new TradeMarginPage(_api, _session),
            "Script Master" => new ScriptMasterPage(_api, _session),
            "Scriptwise P&L Summary" => new ScriptwisePlPage(_api, _session),
            "Userwise P&L Summary" => new UserwisePlPage(_api, _session),
            "Analytics IP base" => new AnalyticsIpPage(_api, _session),
            "User Logs New" => new UserLogsPage(_api, _session),
            "Script Buffer Limit" => new ScriptBufferPage(_api, _session),
            "Trade Report" => new TradeReportPage(_api, _session),
            "Option Chain" => new OptionChainPage(_api, _session),
            "Market Watch" => new MarketWatchPage(_api, _session, _quotes),
            "Create User" => new CreateUserPage(_api, _session),
            "StatusWise Users" => new StatusWiseUsersPage(_api, _session),
            "User List" => new UserListPage(_api, _session)
            {
                Navigate = name => { if (_usersChildren.FirstOrDefault(c => c.Text == name) is { } child) OpenUsersPage(child); }
            },
            _ => null
        };

        if (page is not null)
        {
            // Mono raises no VisibleChanged for a child added to a shown window; the pages start on it.
            page.Visible = false;
            _content.Controls.Add(page);
            page.Visible = true;
            _content.ResumeLayout();

            // Pages belong to dropdown groups whose openers have already selected the child row,
            // so no top item stays highlighted.
            foreach (var t in _topItems) t.Selected = false;
            return;
        }

        // The padding is scaled directly, and the labels use P, because this panel is built after
        // Dpi.Apply has run.
        var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(24)), BackColor = Theme.Surface };
        var heading = new Label
        {
            Text = title,
            Font = Theme.Ui(18, FontStyle.Bold),
            ForeColor = Theme.TextDark,
            AutoSize = true,
            Location = new Point(P(24), P(20))
        };
        var hint = new Label
        {
            Text = "This section is empty for now. Its options will be added one by one.",
            Font = Theme.Ui(10f),
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            Location = new Point(P(26), P(66))
        };
        holder.Controls.AddRange(new Control[] { heading, hint });
        _content.Controls.Add(holder);
        _content.ResumeLayout();

        // Highlights a top item only if its text matches the title.
        foreach (var t in _topItems) t.Selected = t.Text == title;
    }
}
