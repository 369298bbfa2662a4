/*
 * Builds the staff start page as one scrolling panel: twelve KPI cards, a registrations bar chart
 * and two read-only grids for market rows and user rows. Each time the page becomes visible,
 * LoadAsync fetches api/dashboard-stats, or takes DashboardData.Sample() for a preview session.
 * Show then pushes the values into the cards, chart and grids, and LayoutPage repositions
 * everything because grid heights follow their row counts. The _busy flag keeps loads from
 * overlapping, and SaveSnapshot reuses the same layout to render the whole page to a PNG.
 */
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// The staff start page: KPI cards from <c>api/dashboard-stats</c>'s summary, the daily
/// registrations chart, the live market and the recent users. Reloads each time it is shown.
/// </summary>
public sealed class DashboardPage : Panel
{
    private readonly ApiClient _api;
    private readonly bool _preview;
    private readonly Label _title = new() { Text = "Dashboard", AutoSize = true, ForeColor = Theme.TextDark };
    private readonly Label _status = new() { AutoSize = true, ForeColor = Theme.TextMuted };
    /// <summary>
    /// Filled once in the constructor in caption order; Show addresses cards by index (0 is Total
    /// Users, 11 is Trading P/L), so reordering the captions means renumbering the SetCard calls.
    /// </summary>
    private readonly List<KpiCard> _cards = [];
    private readonly BarChart _chart = new() { EmptyText = "No registrations in this period" };
    private readonly Label _marketTitle = Heading("Live Market");
    private readonly Label _usersTitle = Heading("Recent Users");
    private readonly DataGridView _market = MakeGrid("Symbol", "Exchange", "Base", "LTP", "Bid", "Ask", "Change %");
    private readonly DataGridView _users = MakeGrid("Name", "Role", "Status", "Coins", "Branch", "Created");
    /// <summary>
    /// True while LoadAsync runs; a show that arrives during a load is ignored, not queued.
    /// </summary>
    private bool _busy;

    public DashboardPage(ApiClient api, Session session)
    {
        _api = api;
        // A session token of exactly "preview" makes every load use sample data and never call the
        // server.
        _preview = session.Token == "preview";
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = Theme.Surface;
        _title.Font = Theme.Ui(18, FontStyle.Bold);
        _status.Font = Theme.Ui(9.5f);
        // Chart values print as whole numbers, e.g. 7.6 shows as "8".
        _chart.Formatter = v => v.ToString("0", Draw.In);

        foreach (var caption in new[] { "Total Users", "Active Users", "Banned Users", "Scripts", "Open Trades", "Coin Balance",
                     "Gross Profit", "Cash Inflow", "Coins Issued", "Coins Billed", "Settlement Cash", "Trading P/L" })
            _cards.Add(new KpiCard(caption));

        Controls.AddRange([_title, _status, _chart, _marketTitle, _market, _usersTitle, _users]);
        // Cards go in after the other controls; LayoutPage, not control order, decides where each
        // one sits.
        Controls.AddRange(_cards.ToArray<Control>());
        Resize += (_, _) => LayoutPage();
        // VisibleChanged also fires when the page is hidden, so only a change to visible starts a
        // reload.
        VisibleChanged += async (_, _) => { if (Visible) await LoadAsync(); };
        // Places the controls once so the empty page is laid out before the first load finishes.
        LayoutPage();
    }

    private async Task LoadAsync()
    {
        if (_busy) return;
        _busy = true;
        _status.Text = "Loading…";
        try
        {
            DashboardData data;
            if (_preview) data = DashboardData.Sample();
            else
            {
                using var doc = await _api.GetJsonAsync("api/dashboard-stats");
                data = DashboardData.Parse(doc.RootElement);
            }
            // The await can finish after the page was closed; writing to disposed controls would
            // throw, so the result is dropped.
            if (IsDisposed) return;
            Show(data);
            _status.Text = "Updated " + DateTime.Now.ToString("dd/MM/yyyy h:mm:ss tt", Draw.In);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // A server refusal shows the server's own message, while network failures and timeouts
            // get one fixed text; other exception types are not caught here.
            _status.Text = ex is ApiException ? ex.Message : "Cannot reach the server.";
        }
        finally { _busy = false; }
    }

    private void Show(DashboardData d)
    {
        string Count(double v) => Draw.Money(v, 0);
        SetCard(0, Count(d.TotalUsers), $"{Count(d.TotalManagers)} masters · {Count(d.TotalCustomers)} clients");
        // The ratio keeps at most one decimal, e.g. 83.27 prints "83.3" and 80 prints "80".
        SetCard(1, Count(d.ActiveUsers), $"{d.ActiveRatio.ToString("0.#", Draw.In)}% active");
        // The banned count turns red only when above zero.
        SetCard(2, Count(d.BannedUsers), "", d.BannedUsers > 0 ? Theme.Down : null);
        SetCard(3, Count(d.TotalScripts), "");
        SetCard(4, Count(d.OpenTrades), "");
        // The note appears only when MyCoinBalance has a value.
        SetCard(5, Draw.Money(d.TotalCoinBalance), d.MyCoinBalance is { } mine ? "Mine: " + Draw.Money(mine) : "");
        SetCard(6, Draw.Money(d.GrossProfit), "", Signed(d.GrossProfit));
        SetCard(7, Draw.Money(d.CashInflow), "");
        SetCard(8, Draw.Money(d.CoinsIssued), "");
        SetCard(9, Draw.Money(d.CoinsBilled), "");
        SetCard(10, Draw.Money(d.SettlementCash), "", Signed(d.SettlementCash));
        SetCard(11, Draw.Money(d.TradingPl), "", Signed(d.TradingPl));

        // One bar per registration day, labelled like "05 Mar".
        _chart.SetItems(d.Registrations.Select(r => new BarItem(r.Date.ToString("dd MMM", Draw.In), r.Count)));

        // Rows are cleared and rebuilt on each load, so the grid mirrors only the latest response.
        _market.Rows.Clear();
        foreach (var m in d.Market)
        {
            int i = _market.Rows.Add(m.Symbol, m.Exchange, Draw.Money(m.Base), Draw.Money(m.Price), Draw.Money(m.Bid),
                Draw.Money(m.Ask), m.ChangePct.ToString("+0.00;-0.00;0.00", Draw.In) + "%");
            _market.Rows[i].Cells[6].Style.ForeColor = Signed(m.ChangePct) ?? Theme.TextDark;
        }
        _users.Rows.Clear();
        foreach (var u in d.Users)
        {
            int i = _users.Rows.Add(u.Name, DashboardData.RoleLabel(u.Role), u.Status, Draw.Money(u.Coins), u.Branch,
                u.Created?.ToString("dd/MM/yyyy hh:mm tt", Draw.In) ?? "");
            // Any status other than exactly "active" colours the Status cell red.
            if (u.Status != "active") _users.Rows[i].Cells[2].Style.ForeColor = Theme.Down;
        }
        // Drops any selection left after rebuilding, so the read-only grids show no highlighted
        // row.
        _market.ClearSelection();
        _users.ClearSelection();
        // Grid heights depend on the new row counts, so the page is laid out again.
        LayoutPage();
    }

    /// <summary>
    /// A null colour resets to TextDark, so a card that was red on an earlier load turns dark
    /// again; Invalidate is needed because the card's properties do not repaint on their own.
    /// </summary>
    private void SetCard(int index, string value, string note, Color? color = null)
    {
        var card = _cards[index];
        card.Value = value;
        card.Note = note;
        card.ValueColor = color ?? Theme.TextDark;
        card.Invalidate();
    }

    /// <summary>
    /// Values within ±0.005 count as zero and get no colour, e.g. 0.004 gives null, 0.01 gives Up
    /// and -0.2 gives Down.
    /// </summary>
    private static Color? Signed(double v) => Math.Abs(v) < 0.005 ? null : v > 0 ? Theme.Up : Theme.Down;

    private void LayoutPage()
    {
        // The content width never drops below S(600); in a narrower window AutoScroll adds a
        // horizontal scrollbar.
        int pad = Dpi.S(20), w = Math.Max(Dpi.S(600), ClientSize.Width - pad * 2);
        // AutoScrollPosition is negative once scrolled, so adding it places controls in the
        // scrolled coordinates the panel expects.
        int x = pad + AutoScrollPosition.X, y = Dpi.S(14) + AutoScrollPosition.Y;
        _title.Location = new Point(x, y);
        _status.Location = new Point(x + _title.PreferredWidth + Dpi.S(16), y + Dpi.S(12));
        y += Dpi.S(48);

        const int perRow = 6;
        // At 96 dpi with w = 1200, cardW = (1200 - 50) / 6 = 191, so card 7 lands in column 1, row
        // 1, at (x + 201, y + 102).
        int gap = Dpi.S(10), cardW = (w - gap * (perRow - 1)) / perRow, cardH = Dpi.S(92);
        for (int i = 0; i < _cards.Count; i++)
            _cards[i].SetBounds(x + i % perRow * (cardW + gap), y + i / perRow * (cardH + gap), cardW, cardH);
        // Ceiling division counts the card rows: (12 + 5) / 6 = 2, which advances y by 2 × 102 +
        // 10 = 214 at 96 dpi.
        y += (_cards.Count + perRow - 1) / perRow * (cardH + gap) + gap;

        _chart.SetBounds(x, y, w, Dpi.S(280));
        y += _chart.Height + Dpi.S(16);
        foreach (var (heading, grid) in new[] { (_marketTitle, _market), (_usersTitle, _users) })
        {
            heading.Location = new Point(x, y);
            y += Dpi.S(30);
            // Grids have no scrollbars, so each is sized to show every row, with room for at least
            // three. An empty grid at 96 dpi is 30 + 3 × 26 + 2 = 110 tall.
            grid.SetBounds(x, y, w, grid.ColumnHeadersHeight + Math.Max(3, grid.Rows.Count) * grid.RowTemplate.Height + 2);
            y += grid.Height + Dpi.S(18);
        }
    }

    /// <summary>Writes the whole page, scrolled extent included, as a PNG.</summary>
    public void SaveSnapshot(string path)
    {
        var size = Size;
        // Resetting the scroll puts the controls back at unscrolled positions, so their Bottom
        // values measure the full content height.
        AutoScrollPosition = Point.Empty;
        int height = Controls.Cast<Control>().Max(c => c.Bottom) + Dpi.S(20);
        // Without AutoScroll and docking, the panel can take a size larger than its parent, so
        // DrawToBitmap captures the whole page.
        AutoScroll = false;
        Dock = DockStyle.None;
        Size = new Size(size.Width, Math.Max(size.Height, height));
        using var bmp = new Bitmap(Width, Height);
        DrawToBitmap(bmp, new Rectangle(Point.Empty, Size));
        bmp.Save(path);
        // Restores the docked, scrolling state once the image is written.
        Dock = DockStyle.Fill;
        AutoScroll = true;
    }

    private static Label Heading(string text) => new()
    {
        Text = text, AutoSize = true, Font = Theme.Ui(11, FontStyle.Bold), ForeColor = Theme.TextDark,
    };

    /// <summary>
    /// ScrollBars.None hands scrolling to the page. AllowUserToAddRows is off so no blank new-row
    /// line exists to add to Rows.Count and the computed height.
    /// </summary>
    private static DataGridView MakeGrid(params string[] headers)
    {
        var grid = new DataGridView
        {
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, BorderStyle = BorderStyle.FixedSingle, BackgroundColor = Color.White,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            EnableHeadersVisualStyles = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = Dpi.S(30), ScrollBars = ScrollBars.None, Font = Theme.Ui(9),
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, GridColor = Theme.Border,
        };
        // LayoutPage multiplies this row height by the row count to size the grid.
        grid.RowTemplate.Height = Dpi.S(26);
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(248, 249, 252);
        grid.ColumnHeadersDefaultCellStyle.Font = Theme.Ui(8.5f, FontStyle.Bold);
        // Each column's name and its header text are the same string, e.g. "Change %".
        foreach (var h in headers) grid.Columns.Add(h, h);
        return grid;
    }

    /// <summary>One KPI tile: caption, value and a small note.</summary>
    private sealed class KpiCard : CardPanel
    {
        private readonly string _caption;
        /// <summary>
        /// Theme.Ui makes a new font per call, so the card owns these three and frees them in
        /// Dispose.
        /// </summary>
        private readonly Font _captionFont = Theme.Ui(8.5f, FontStyle.Bold);
        private readonly Font _valueFont = Theme.Ui(14, FontStyle.Bold);
        private readonly Font _noteFont = Theme.Ui(8);

        public KpiCard(string caption) => _caption = caption;

        /// <summary>
        /// Shows "—" until the first load sets a value.
        /// </summary>
        public string Value { get; set; } = "—";
        public string Note { get; set; } = "";
        public Color ValueColor { get; set; } = Theme.TextDark;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var r = Rectangle.Round(CardRect);
            const TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            // Caption, value and note are drawn in three bands starting 10, 30 and 62 units below
            // the card's top. EndEllipsis trims text that overflows the card width, and NoPrefix
            // prints "&" literally.
            TextRenderer.DrawText(e.Graphics, _caption.ToUpperInvariant(), _captionFont, new Rectangle(r.X + S(12), r.Y + S(10), r.Width - S(20), S(18)), Theme.TextMuted, flags);
            TextRenderer.DrawText(e.Graphics, Value, _valueFont, new Rectangle(r.X + S(12), r.Y + S(30), r.Width - S(20), S(30)), ValueColor, flags);
            TextRenderer.DrawText(e.Graphics, Note, _noteFont, new Rectangle(r.X + S(12), r.Y + S(62), r.Width - S(20), S(18)), Theme.TextMuted, flags);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _captionFont.Dispose();
                _valueFont.Dispose();
                _noteFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
