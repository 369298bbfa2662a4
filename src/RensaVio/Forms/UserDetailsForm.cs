/*
 * Builds a per-user window with a custom tab strip across the top, one fill-docked page per tab,
 * and a positions page made of a grid, a clickable CF rail on its left and a totals footer. The
 * constructor creates every page up front, hidden, and adds them all to the form, so switching
 * tabs only flips Visible flags in SelectTab, which then starts LoadTabAsync. OnShown starts the
 * first load. FillPositions turns PositionData groups into grid rows and hands the totals to
 * SetFoot. The strip panel paints the active-tab underline from _active and the button positions,
 * so every tab change must invalidate it.
 */
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>User List → View: a window titled with the user's name, with a tab for each of the
/// user's pages. The Positions tab holds a grid of the user's grouped positions and a footer
/// "PL | BK | BAL | CRD | EQT", where EQT is Balance+Credit+P&L.</summary>
public sealed partial class UserDetailsForm : Form
{
    private readonly ApiClient _api;
    /// <summary>
    /// True only when the session token is the literal "preview"; several pages receive this flag
    /// instead of the session.
    /// </summary>
    private readonly bool _preview;
    private readonly UserListRow _user;
    private readonly Panel _posHost;
    private readonly UserDetailsTradesPage _trades;
    private readonly DeletedTradesPage _deleted;
    private readonly ScriptMasterPage _scripts;
    private readonly GroupSettingsPage _groups;
    private readonly QuantitySettingsPage _qty;
    private readonly BrkSettingsPage _brk;
    private readonly TradeMarginPage _margin;
    private readonly UserDetailsCreditPage _credit;
    private readonly ShareDetailsPage _share;
    private readonly AccountSummaryPage _summary;
    private readonly SettlementPage _settle;
    private readonly RejectionLogPage _rejects;
    private readonly UserInfoPage _info;
    private readonly UserListPage _userList;
    private readonly IntradayHistoryPage _intraday;

    /// <summary>
    /// Each name serves as button text, button Tag and the key SelectTab compares against, so
    /// renaming one here also needs the matching string in SelectTab; otherwise that tab falls
    /// through to the positions page.
    /// </summary>
    private static readonly string[] Tabs =
    {
        "Positions", "Trades", "Deleted Trades", "Script Master", "Group Settings", "Quantity Settings",
        "Brk", "Trade Margin", "Credit", "Share Details", "Account Summary", "Settlement", "Rejection Log",
        "User Info", "User List", "Intraday History",
    };

    private static readonly Color TabOn = Color.FromArgb(20, 90, 160);
    private readonly Panel _tabs;
    private readonly FlowLayoutPanel _tabFlow;
    /// <summary>
    /// BuildTabs reads this to bold the starting tab, and the strip's Paint handler reads it to
    /// place the underline.
    /// </summary>
    private string _active = "Positions";
    private readonly Font _plainFont = Theme.Ui(9f), _boldFont = Theme.Ui(9f, FontStyle.Bold);   // shared by the tabs and the side cells

    private readonly DataGridView _grid;
    private readonly Panel _footBox;
    private readonly Label _footLeft, _footRight;
    private readonly Panel _cf;

    public UserDetailsForm(ApiClient api, Session session, UserListRow user)
    {
        _api = api;
        _preview = session.Token == "preview";
        _user = user;
        _posHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        _grid = new DataGridView();
        // Created here so BuildCfRail can attach its handlers; SelectTab hides it on every tab but
        // Positions.
        _cf = new Panel
        {
            Dock = DockStyle.Left, Width = Dpi.S(26), Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(236, 236, 236),
        };

        _trades = new UserDetailsTradesPage(api, session, user) { Visible = false, Dock = DockStyle.Fill };
        _deleted = new DeletedTradesPage(api, session, user) { Visible = false, Dock = DockStyle.Fill };
        _scripts = new ScriptMasterPage(api, session, userDetails: true) { Visible = false, Dock = DockStyle.Fill };
        _groups = new GroupSettingsPage(api, _preview, user) { Visible = false, Dock = DockStyle.Fill };
        _qty = new QuantitySettingsPage(api, _preview, user) { Visible = false, Dock = DockStyle.Fill };
        _brk = new BrkSettingsPage(api, session, user) { Visible = false, Dock = DockStyle.Fill };
        _margin = new TradeMarginPage(api, session, user) { Visible = false, Dock = DockStyle.Fill };
        _credit = new UserDetailsCreditPage(api, session, user) { Visible = false, Dock = DockStyle.Fill };
        _share = new ShareDetailsPage(api, _preview, user) { Visible = false, Dock = DockStyle.Fill };
        _summary = new AccountSummaryPage(api, session, user) { Visible = false, Dock = DockStyle.Fill };
        _settle = new SettlementPage(api, session, user) { Visible = false, Dock = DockStyle.Fill };
        _rejects = new RejectionLogPage(api, session, user) { Visible = false, Dock = DockStyle.Fill };
        // The callback lets the info page switch this form's tab by name; the name must match an
        // entry in Tabs.
        _info = new UserInfoPage(api, session, user,
            onOpenTab: n => SelectTab(n)) { Visible = false, Dock = DockStyle.Fill };
        _userList = new UserListPage(api, session, user) { Visible = false, Dock = DockStyle.Fill };
        _intraday = new IntradayHistoryPage(api, session) { Visible = false, Dock = DockStyle.Fill };

        // A distinct display name is appended to the username: Username "ab12" with Name "Main
        // Desk" gives "ab12 - Main Desk", while an empty Name or one equal to "AB12" in any case
        // gives just "ab12".
        string caption = user.Name.Length > 0 && !user.Name.Equals(user.Username, StringComparison.OrdinalIgnoreCase)
            ? $"{user.Username} - {user.Name}" : user.Username;
        Text = $"User Details  [{caption}]";
        // Sizes below are all passed through Dpi.S rather than left to form autoscaling.
        AutoScaleMode = AutoScaleMode.None;
        Font = Theme.Ui(9f);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(Dpi.S(980), Dpi.S(520));
        ClientSize = new Size(Dpi.S(1180), Dpi.S(640));
        BackColor = Color.White;
        ShowIcon = true;

        // Tab strip: static set, ‹ › scroll arrows at either end.
        _tabs = new Panel { Dock = DockStyle.Top, Height = Dpi.S(40), BackColor = Color.FromArgb(248, 248, 248) };
        // Draws the strip's bottom divider, then a 3-pixel bar under the active tab; tabs hidden
        // by the scroll arrows are skipped, so no bar shows while the active tab is scrolled off.
        // The handle check keeps the coordinate conversion from running before the flow panel
        // exists on screen.
        _tabs.Paint += (_, e) =>
        {
            using var linePen = new Pen(Color.FromArgb(200, 200, 200));
            e.Graphics.DrawLine(linePen, 0, _tabs.Height - 1, _tabs.Width, _tabs.Height - 1);
            if (_tabFlow.IsHandleCreated)
                foreach (Control c in _tabFlow.Controls)
                    if (c is Button b && b.Visible && b.Tag as string == _active)
                    {
                        // Converts the button's flow-panel position to strip coordinates through
                        // the screen; a button at x 120 in a flow panel starting at x 28 gives
                        // bp.X 148, and the bar starts 2 pixels further in.
                        var bp = _tabs.PointToClient(_tabFlow.PointToScreen(b.Location));
                        using var bb = new SolidBrush(TabOn);
                        e.Graphics.FillRectangle(bb, bp.X + 2, _tabs.Height - 4, b.Width - 4, 3);
                        break;
                    }
        };
        _tabFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(Dpi.S(4), Dpi.S(6), Dpi.S(4), Dpi.S(4)),
        };
        // Each builder uses a control created above: the strip and flow panel, the grid, and the
        // CF rail.
        BuildTabs();
        BuildGrid();
        BuildCfRail();

        // Footer: totals box on the left, total P/L on the right.
        var foot = new Panel { Dock = DockStyle.Bottom, Height = Dpi.S(28), BackColor = Color.White };
        _footBox = new Panel { Dock = DockStyle.Left, Width = Dpi.S(420), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
        _footLeft = new Label { Dock = DockStyle.Fill, ForeColor = Color.Black, Font = Theme.Ui(8.5f, FontStyle.Bold),
                                 TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Dpi.S(6), 0, Dpi.S(8), 0), AutoSize = false };
        _footBox.Controls.Add(_footLeft);
        _footRight = new Label
        {
            Dock = DockStyle.Right, Width = Dpi.S(160), ForeColor = Theme.Up,
            Font = Theme.Ui(8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(0, 0, Dpi.S(10), 0), AutoSize = false,
        };
        foot.Padding = new Padding(Dpi.S(2), Dpi.S(3), Dpi.S(2), Dpi.S(3));
        foot.Controls.Add(_footBox);
        foot.Controls.Add(_footRight);
        // Until positions load, the footer shows the user's balance and credit with P&L, BK and
        // EQT all at zero.
        SetFoot(0, 0, user.Balance, user.Credit, 0);

        // Docked controls are laid out from the last added to the first, so the footer takes the
        // bottom, the rail the left, and the grid, added first, fills what remains.
        _posHost.Controls.Add(_grid);
        _posHost.Controls.Add(_cf);
        _posHost.Controls.Add(foot);
        Controls.Add(_trades);
        Controls.Add(_deleted);
        Controls.Add(_scripts);
        Controls.Add(_groups);
        Controls.Add(_qty);
        Controls.Add(_brk);
        Controls.Add(_margin);
        Controls.Add(_credit);
        Controls.Add(_share);
        Controls.Add(_summary);
        Controls.Add(_settle);
        Controls.Add(_rejects);
        Controls.Add(_info);
        Controls.Add(_userList);
        Controls.Add(_intraday);
        // The strip is added last so it docks to the top first and every fill-docked page shares
        // the area below it.
        Controls.Add(_posHost);
        Controls.Add(_tabs);
    }

    /// CF strip at the left edge of the position page; opens the CF margin square-off dialog.
    private void BuildCfRail()
    {
        // The tooltip repeats the rail's rotated caption on hover.
        var cfTip = new ToolTip();
        cfTip.SetToolTip(_cf, "CF Margin Square Off");
        _cf.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(_cf.BackColor);
            using var f = Theme.Ui(9f, FontStyle.Bold);
            using var br = new SolidBrush(Color.FromArgb(153, 102, 51));
            // After a 90-degree rotation the text runs downward and its glyph height extends to
            // the left, so the origin sits near the right side of the rail; at width 26 it lands
            // about 18.7 pixels in.
            g.TranslateTransform(_cf.Width * 0.72f, Dpi.S(18));
            g.RotateTransform(90);
            g.DrawString("CF Margin Square Off", f, br, 0, 0);
        };
        // Invalidate is needed because the Paint handler clears with BackColor, so the hover
        // colour only appears on repaint.
        _cf.MouseEnter += (_, _) => { _cf.BackColor = Color.FromArgb(220, 220, 220); _cf.Invalidate(); };
        _cf.MouseLeave += (_, _) => { _cf.BackColor = Color.FromArgb(236, 236, 236); _cf.Invalidate(); };
        _cf.Click += (_, _) =>
        {
            // The dialog is modal and disposed when it closes.
            using var f = new CfMarginSquareOffForm(_api, _preview, _user);
            f.ShowDialog(this);
        };
    }

    /// Tab-strip arrow: runs the move.
    private Button TabArrow(string text, Action move)
    {
        var b = new Button
        {
            Text = text, Width = Dpi.S(28), FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(248, 248, 248), ForeColor = Color.FromArgb(80, 80, 80),
            Cursor = Cursors.Hand,
        };
        b.FlatAppearance.BorderSize = 0;
        b.Click += (_, _) => move();
        return b;
    }

    private void BuildTabs()
    {
        // The arrows hide or show the leading tabs; Mono loses the extent of a scrolled flow panel.
        var rightArrow = TabArrow("›", () =>
        {
            // Hides the first visible tab only while the last visible one overflows the flow
            // panel's width; when everything fits, the click does nothing.
            var shown = _tabFlow.Controls.Cast<Control>().Where(c => c.Visible).ToList();
            if (shown[shown.Count - 1].Right > _tabFlow.ClientSize.Width) shown[0].Visible = false;
        });
        var leftArrow = TabArrow("‹", () =>
        {
            // Tabs are only ever hidden from the front, so the last hidden one in collection order
            // is the one just before the first visible tab.
            var hidden = _tabFlow.Controls.Cast<Control>().LastOrDefault(c => !c.Visible);
            if (hidden is not null) hidden.Visible = true;
        });
        leftArrow.Dock = DockStyle.Left;
        rightArrow.Dock = DockStyle.Right;

        foreach (var name in Tabs)
        {
            // Each button gets its own font; the width is the measured text plus Dpi.S(18), so
            // text measuring 60 pixels gives a 60 + Dpi.S(18) button.
            var f = Theme.Ui(9f, name == _active ? FontStyle.Bold : FontStyle.Regular);
            int textW = TextRenderer.MeasureText(name, f).Width + Dpi.S(18);
            // Plain text labels (no icons).
            var b = new Button
            {
                Text = name, AutoSize = false, FlatStyle = FlatStyle.Flat,
                Size = new Size(textW, Dpi.S(26)), Margin = new Padding(0, 0, Dpi.S(4), 0),
                Cursor = Cursors.Hand, Tag = name, Font = f,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(248, 248, 248),
                ForeColor = name == _active ? TabOn : Color.FromArgb(50, 50, 50),
                UseCompatibleTextRendering = false,
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 240, 240);
            // The foreach variable is fresh on each iteration, so every button selects its own tab
            // name.
            b.Click += (_, _) => SelectTab(name);
            _tabFlow.Controls.Add(b);
        }
        // The flow panel is added before the arrows so the arrows dock to the edges first and the
        // flow panel fills between them.
        _tabs.Controls.Add(_tabFlow);
        _tabs.Controls.Add(rightArrow);
        _tabs.Controls.Add(leftArrow);
    }

    /// <summary>
    /// There is no early return for the current tab, so clicking the active tab restyles it and
    /// starts another load.
    /// </summary>
    private void SelectTab(string name)
    {
        _active = name;
        foreach (Control c in _tabFlow.Controls)
            if (c is Button b && b.Tag is string t)
            {
                bool on = t == name;
                b.BackColor = Color.FromArgb(248, 248, 248);
                b.ForeColor = on ? TabOn : Color.FromArgb(50, 50, 50);
                b.Font = on ? _boldFont : _plainFont;
                // Width is re-measured because bold text is wider, and the flow panel then
                // re-flows the following tabs.
                b.Width = TextRenderer.MeasureText(t, b.Font).Width + Dpi.S(18);
                b.Invalidate();
            }
        _tabs.Invalidate();
        var showTrades = name == "Trades";
        var showDeleted = name == "Deleted Trades";
        var showScripts = name == "Script Master";
        var showGroups = name == "Group Settings";
        var showQty = name == "Quantity Settings";
        var showBrk = name == "Brk";
        var showMargin = name == "Trade Margin";
        var showCredit = name == "Credit";
        var showShare = name == "Share Details";
        var showSummary = name == "Account Summary";
        var showSettle = name == "Settlement";
        var showRejects = name == "Rejection Log";
        var showInfo = name == "User Info";
        var showUserList = name == "User List";
        var showIntraday = name == "Intraday History";
        var showPos = name == "Positions";
        _trades.Visible = showTrades;
        _deleted.Visible = showDeleted;
        _scripts.Visible = showScripts;
        _groups.Visible = showGroups;
        _qty.Visible = showQty;
        _brk.Visible = showBrk;
        _margin.Visible = showMargin;
        _credit.Visible = showCredit;
        _share.Visible = showShare;
        _summary.Visible = showSummary;
        _settle.Visible = showSettle;
        _rejects.Visible = showRejects;
        _info.Visible = showInfo;
        _userList.Visible = showUserList;
        _intraday.Visible = showIntraday;
        // Shown whenever no other page matched, so an unknown name, such as one passed through the
        // info page callback, shows the positions page while showPos leaves the CF rail hidden.
        _posHost.Visible = !showTrades && !showDeleted && !showScripts && !showGroups && !showQty && !showBrk
            && !showMargin && !showCredit && !showShare && !showSummary && !showSettle && !showRejects && !showInfo
            && !showUserList && !showIntraday;
        _cf.Visible = showPos; // CF strip only on the position page
        // The returned task is discarded, so SelectTab returns before loading finishes.
        _ = LoadTabAsync();
    }

    private void BuildGrid()
    {
        // DoubleBuffered is protected, so it is set through reflection to cut redraw flicker; the
        // null-conditional skips it if the property cannot be found.
        typeof(DataGridView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(_grid, true);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.BorderStyle = BorderStyle.None;
        _grid.BackgroundColor = Color.White;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersHeight = Dpi.S(26);
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // With Fill mode, columns share the width by FillWeight and never shrink below
        // MinimumWidth.
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.RowTemplate.Height = Dpi.S(24);
        _grid.Font = Theme.Ui(9f); // row/cell text
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = Color.FromArgb(230, 230, 230);
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        var hs = _grid.ColumnHeadersDefaultCellStyle;
        hs.BackColor = Color.FromArgb(232, 238, 246);
        hs.ForeColor = Color.Black;
        hs.Font = Theme.Ui(8.5f, FontStyle.Bold);
        // Matching the header's selection colour to its normal colour keeps headers from
        // highlighting.
        hs.SelectionBackColor = hs.BackColor;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 232, 252);
        _grid.DefaultCellStyle.SelectionForeColor = Color.Black;

        (string h, float w, int min, bool right)[] cols =
        {
            ("View", 5.0f, 44, false), ("Exchange", 9, 72, false),
            ("Symbol", 16.0f, 110, false), ("Position", 8.0f, 64, false), ("Quantity", 9, 70, true),
            ("Average Rate", 11.0f, 88, true), ("CMP", 10, 76, true),
            ("Profit / Loss", 12.0f, 90, true), ("%P&L", 8.0f, 64, true), ("Margin Used", 11.0f, 90, true),
        };
        // Weights are relative shares, minimum widths are unscaled pixels passed through Dpi.S,
        // and the flagged numeric columns align both cells and headers to the right.
        foreach (var (h, w, min, right) in cols)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = h, FillWeight = w, MinimumWidth = Dpi.S(min), SortMode = DataGridViewColumnSortMode.NotSortable };
            if (right) c.DefaultCellStyle.Alignment = c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns.Add(c);
        }
    }

    /// <summary>
    /// The first load waits until the window is on screen; later loads come from SelectTab.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await LoadTabAsync();
    }

    /// <summary>
    /// Two decimals with grouping from the Draw.In format provider; under a culture with comma
    /// grouping and dot decimals, 1234.5 gives "1,234.50".
    /// </summary>
    private static string N2(double v) => v.ToString("N2", Draw.In);

    private void FillPositions(PositionData data)
    {
        // Rows are rebuilt from scratch on every load, with layout suspended while they are added.
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        // A book total from the data wins; otherwise group P&L is summed, so groups at 100 and -40
        // with a null BookTotal give 60.
        double profit = data.BookTotal ?? data.Groups.Sum(g => g.Pl);
        foreach (var g in data.Groups)
        {
            // A group's margin is the sum of its legs' margins.
            double margin = g.Legs.Sum(l => l.Margin);
            // The first cell's "View" placeholder is replaced by the arrow glyph just below;
            // quantity drops trailing zeros, so 10 shows as "10" and 2.5 as "2.5".
            int idx = _grid.Rows.Add("View", g.Exchange, g.Symbol, g.Side, g.Quantity.ToString("0.##", Draw.In),
                N2(g.AvgRate), N2(g.Cmp), N2(g.Pl), N2(g.PlPercent) + "%", N2(margin));
            var row = _grid.Rows[idx];
            row.Cells[0].Value = "▶";
            // Buy / Sell in bold, coloured by side.
            row.Cells[3].Style.ForeColor = g.Side == "BUY" ? Theme.Up : Theme.Down;
            row.Cells[3].Style.Font = _boldFont;
            // Values below 0.005 in magnitude, which N2 shows as 0.00, stay black; 0.004 is black
            // and 0.006 is Up.
            var plColor = Math.Abs(g.Pl) < 0.005 ? Color.Black : (g.Pl > 0 ? Theme.Up : Theme.Down);
            row.Cells[7].Style.ForeColor = row.Cells[8].Style.ForeColor = plColor;
        }
        _grid.ClearSelection();
        _grid.ResumeLayout();
        // Equity uses the balance and credit captured with the user row at construction; credit
        // 1000, balance 5000 and profit 60 give 6060.
        double eqt = _user.Credit + _user.Balance + profit;
        // BK is always passed as 0 from here.
        SetFoot(profit, 0, _user.Balance, _user.Credit, eqt);
    }

    private void SetFoot(double pl, double bk, double bal, double crd, double eqt)
    {
        _footLeft.Text = $"PL : {N2(pl)} | BK : {N2(bk)} | BAL : {N2(bal)} | CRD : {N2(crd)} | EQT : {N2(eqt)}";
        _footRight.Text = "Total P/L : " + N2(pl);
        // Zero P/L takes the Up colour just like positive P/L; only negative P/L uses Down.
        _footRight.ForeColor = Math.Abs(pl) < 0.005 ? Theme.Up : (pl > 0 ? Theme.Up : Theme.Down);
        // Resize the PL|BK|BAL|CRD|EQT box to hug its label.
        int w = TextRenderer.MeasureText(_footLeft.Text, _footLeft.Font).Width + Dpi.S(20);
        // The box grows to fit its text plus Dpi.S(20) but never narrows below Dpi.S(280).
        _footBox.Width = Math.Max(Dpi.S(280), w);
    }
}
