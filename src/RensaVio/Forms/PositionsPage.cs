namespace RensaVio.Forms;

using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

/// <summary>Positions grouped by exchange, symbol and buy/sell.</summary>
public sealed class PositionsPage : ReportPageBase
{
    protected override string ReportTitle => "Positions";

    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => new[]
    {
        ("View", 5f, 44), ("Exchange", 10f, 80), ("Symbol", 22f, 130), ("Position", 8f, 64),
        ("Quantity", 10f, 72), ("Average Rate", 12f, 96), ("Bid / Ask", 11f, 88), ("Profit / Loss", 14f, 100),
    };

    // Filters by Username, Exchange and Symbol - exchanges are the known markets,
    // symbols come from the data itself.
    private readonly ComboBox _user = MakeCombo(), _exchange = MakeCombo(), _symbol = MakeCombo();
    private Bitmap? _viewIcon;
    private const string AllExchanges = "All Exchanges", AllSymbols = "All Symbols";
    private double? _bookTotal;                  // /all-positions total_profit, filter-independent
    private List<PositionGroup> _raw = new();    // unclipped groups backing the Username/Exchange/Symbol filters
    // This is a house book for staff: positive = trader loss = house profit. The pipeline
    // delivers the signed client P/L, so the negation lives here, at the render.
    private readonly bool _houseBook;
    private readonly LiveMarketHub? _quotes;
    private bool _liveBusy;
    private double _m2mSnap;                     // pinned mark-to-market; holds until a reload
    private double _realised, _brk;              // book-wide, captured from the same /all-positions payload as _bookTotal
    private readonly System.Windows.Forms.Timer _live = new() { Interval = 400 };
    private readonly System.Windows.Forms.Timer _reload = new() { Interval = 8000 };

    private readonly UserOption _allUsers = new(0, "All Users");

    public PositionsPage(ApiClient api, Session session, LiveMarketHub? quotes = null) : base(api, session)
    {
        _quotes = quotes;
        // The house-book sign flip applies only to desktop staff roles.
        _houseBook = Session.IsDesktopStaff(session.Role);
        AddField("Username :", _user);
        AddField("Exchange :", _exchange);
        AddField("Symbol :", _symbol);
        Build();
        ViewButton.Text = "Apply";
        SetItems(_user, new[] { _allUsers });
        SetItems(_exchange, new[] { AllExchanges }.Concat(RejectionData.KnownExchanges).ToList());
        SetItems(_symbol, new[] { AllSymbols });

        // View column, a painted journal icon.
        Grid.Columns.RemoveAt(0);
        // This replaces the ColumnDefs placeholder at index 0 so columns 1–7 keep their indices.
        Grid.Columns.Insert(0, new DataGridViewImageColumn
        {
            HeaderText = "View", FillWeight = 5, MinimumWidth = S(44),
            ImageLayout = DataGridViewImageCellLayout.Normal, SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter },
        });
        // Quantity, Average Rate, Bid / Ask, Profit / Loss are numeric: right-align the data cells to mirror
        // their right-aligned headers.
        foreach (var ci in new[] { 4, 5, 6, 7 })
        {
            Grid.Columns[ci].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Grid.Columns[ci].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        Grid.CellClick += (_, e) =>
        {
            // Grid rows and _shown correspond by index; the bound check covers a click landing
            // while the two differ in length.
            if (e.ColumnIndex == 0 && e.RowIndex >= 0 && e.RowIndex < _shown.Count) ShowUsers(_shown[e.RowIndex]);
        };
        Grid.CellMouseMove += (_, e) => Grid.Cursor = e.ColumnIndex == 0 && e.RowIndex >= 0 ? Cursors.Hand : Cursors.Default;

        SetFooter("Total P/L : 0.00", 0, rightPadDip: 150);

        // The P/L column recomputes on the shared hub tick - no own polling. Without a hub, a local
        // sub-second timer repaints instead.
        if (_quotes is not null) _quotes.Updated += OnQuotes;
        // This timer is only ever enabled when there is no hub (see VisibleChanged and
        // HandleCreated).
        _live.Tick += (_, _) => { if (Visible && !Preview) PaintLive(); };
        // Grid rows reload silently on a slower timer, so the book stays current. Silent, so
        // the Loading/Refresh state stays untouched.
        _reload.Tick += async (_, _) =>
        {
            // A timed reload never starts while a manual or silent load is running.
            if (Visible && !Busy && !_liveBusy && !Preview) await ViewAsync(silent: true);
        };
        // Instant paint on the tab switch.
        VisibleChanged += (_, _) =>
        {
            var on = Visible && !Preview;
            _live.Enabled = on && _quotes is null;
            _reload.Enabled = on;
            if (on) PaintLive();
        };
        // Resume the timers once the handle exists. No-op when already on.
        HandleCreated += (_, _) =>
        {
            if (Visible && !Preview) { _live.Enabled = _quotes is null; _reload.Enabled = true; }
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The hub is passed in and can outlive this page.
            if (_quotes is not null) _quotes.Updated -= OnQuotes;
            _live.Dispose();
            _reload.Dispose();
            // One bitmap is shared by every View cell, so it is freed only here.
            _viewIcon?.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override async Task StartAsync()
    {
        try
        {
            var users = Preview ? UserListData.ToOptions(UserListData.Sample()) : await FetchUsersAsync();
            // If the user list fails, only network errors are swallowed and the positions load
            // still runs.
            if (!IsDisposed) SetItems(_user, new[] { _allUsers }.Concat(users).ToList(), _allUsers);
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), error: true); }
        await ViewAsync();
    }

    protected override Task ViewAsync() => ViewAsync(false);

    // silent=true is the timed refresh: same fetch, but no busy/Refresh flash and no status on error.
    private async Task ViewAsync(bool silent)
    {
        // Busy (manual) and _liveBusy (silent) together keep the two kinds of load from
        // overlapping.
        if (Busy || _liveBusy) return;
        if (silent) _liveBusy = true; else { Busy = true; ViewButton.Enabled = false; SetStatus("Loading…"); }
        // Filters are read before the first await, so a combo changed mid-load does not mix into
        // this request.
        var user = _user.SelectedItem as UserOption;
        var exchange = _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;
        var symbol = _symbol.SelectedIndex > 0 ? (string)_symbol.SelectedItem! : null;
        try
        {
            var data = PositionData.Sample();
            if (!Preview)
            {
                // GET api/trade/all-positions, with optional user_id, exchange and script filters.
                var q = "";
                if (user is not null && user.Id > 0) q += $"user_id={user.Id}&";
                if (exchange is not null) q += $"exchange={Uri.EscapeDataString(exchange)}&";
                // The server's symbol parameter is named "script".
                if (symbol is not null) q += $"script={Uri.EscapeDataString(symbol)}&";
                q = q.TrimEnd('&');
                var url = "api/trade/all-positions" + (q.Length > 0 ? "?" + q : "");
                // A manual View may see "warming" while the server loads - wait and retry a few times.
                // A silent poll never retries: the next tick will.
                for (int attempt = 0, attempts = silent ? 1 : 4; attempt < attempts; attempt++)
                {
                    using var doc = await Api.GetJsonAsync(url);
                    data = PositionData.Parse(doc.RootElement);
                    if (!data.Warming && data.Groups.Count > 0) break;
                    // Returning here still runs the finally block, which clears _liveBusy.
                    if (silent) return;   // the next tick retries
                    await Task.Delay(1500);
                }
                // A payload that is still warming or empty would wipe the last good rows, so hold
                // the current view and repaint it from the cached groups.
                if (data.Warming || data.Groups.Count == 0)
                {
                    if (_raw.Count > 0) PaintLive();
                    return;
                }
            }
            else await Task.Delay(100);

            if (IsDisposed) return;

            // The Username list is filled from the payload only while it is still empty, and never on a silent poll.
            if (!silent && data.Users.Count > 0 && _user.Items.Count <= 1)
            {
                var pick = user is not null && user.Id > 0 ? data.Users.FirstOrDefault(u => u.Id == user.Id) : null;
                SetItems(_user, new[] { _allUsers }.Concat(data.Users).ToList(), pick ?? _allUsers);
            }

            // The Symbol list is rebuilt from the loaded groups whenever no symbol is picked, so it only
            // offers symbols that exist; skipped on a silent poll.
            if (!silent && symbol is null)
            {
                // This falls back to the full Symbol when there is no bare one. Distinct here is
                // case-sensitive, while the sort is not.
                var symbols = data.Groups.Select(g => g.BareSymbol.Length > 0 ? g.BareSymbol : g.Symbol).Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
                SetItems(_symbol, new[] { AllSymbols }.Concat(symbols).ToList());
            }

            // The cache and totals must be replaced before PaintLive, which reads them.
            _raw = data.Groups;            // the clipping below derives every view from this raw set
            _bookTotal = data.BookTotal;
            // With the pin cleared, the next unfiltered paint re-anchors on the fresh server
            // total.
            _m2mPinned = false;            // re-anchor M2M against the fresh total_profit on the next paint
            _realised = data.Realised;
            _brk = data.Brokerage;

            _quotes?.TrackPositions(_raw);
            PaintLive();                   // repaint rows with the current live quotes
            if (!silent) SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex)) { if (!silent) SetStatus(ErrorText(ex), error: true); }
        finally
        {
            if (!IsDisposed)
            {
                if (silent) _liveBusy = false;
                else { Busy = false; ViewButton.Enabled = true; }
            }
        }
    }

    /// <summary>
    /// Built once and cached; the size scales with S. At s = 16 the cover is about 12 × 14 px, and
    /// the four bars sit about 3.2 px apart.
    /// </summary>
    private Bitmap ViewIcon()
    {
        if (_viewIcon is not null) return _viewIcon;
        var s = S(16);
        var bmp = new Bitmap(s, s);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var navy = new SolidBrush(Color.FromArgb(38, 50, 90));
        using var ink = new SolidBrush(Color.FromArgb(235, 238, 246));
        g.FillRectangle(navy, s * 0.12f, s * 0.06f, s * 0.76f, s * 0.88f);   // journal cover
        for (var i = 0; i < 4; i++)                                          // ruled entries
            g.FillRectangle(ink, s * 0.22f, s * (0.16f + i * 0.2f), s * 0.56f, s * 0.1f);
        _viewIcon = bmp;
        return bmp;
    }

    // Ledger numerics: show 2 decimals but keep full precision underneath.
    private static string Num2(double v) => v.ToString("N2", Draw.In);

    // Close price: buys close at the BID, sells at the ASK, falling back to the current price.
    private static string ClosePx(PositionGroup g)
    {
        // Any side other than SELL (case-insensitive) closes at the bid. A zero quote falls back
        // to Cmp, and a zero Cmp shows a dash.
        var live = string.Equals(g.Side, "SELL", StringComparison.OrdinalIgnoreCase)
            ? (g.Ask > 0 ? g.Ask : g.Cmp) : (g.Bid > 0 ? g.Bid : g.Cmp);
        return live > 0 ? Num2(live) : "—";
    }

    // One formatter for the book footer and the rows, so the same P/L reads the same value on screen.
    private void PaintBook(double total, double m2m, double realised, double brk) =>
        SetFooterParts(40,
            ("Total P/L : " + Num2(total), total),
            ("M2M : " + Num2(m2m), m2m),
            ("Realised : " + Num2(realised), realised),
            ("Brk : " + Num2(brk), brk));

    /// <summary>
    /// Hidden pages skip hub ticks; VisibleChanged repaints on return.
    /// </summary>
    private void OnQuotes() { if (!IsDisposed && Visible) PaintLive(); }

    // Recomputes every group's Profit/Loss from LIVE market prices only; never reloads Quantity/Avg Rate/filters.
    private void PaintLive()
    {
        if (IsDisposed) return;
        var user = _user.SelectedItem as UserOption;
        var exchange = _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;
        var symbol = _symbol.SelectedIndex > 0 ? (string)_symbol.SelectedItem! : null;
        // Filters are re-applied client-side on every paint from the current combos, so a pick
        // takes effect on the next tick without a fetch.
        IEnumerable<PositionGroup> visible = _raw;
        if (user is not null && user.Id > 0)
            visible = visible.Select(g => ClipUser(g, user.Id)).Where(g => g.Legs.Count > 0);  // hide rows the user has no legs in
        if (exchange is not null)
            visible = visible.Where(g => string.Equals(g.Exchange, exchange, StringComparison.OrdinalIgnoreCase));
        if (symbol is not null)
            visible = visible.Where(g => string.Equals(g.BareSymbol, symbol, StringComparison.OrdinalIgnoreCase)
                                     || g.Symbol.StartsWith(symbol + " ", StringComparison.OrdinalIgnoreCase));
        // Apply the live quote for each group - null when not yet received.
        var liveGroups = visible.Select(g => g.WithLiveQuote(_quotes?.Find(g.Exchange, g.ScriptSymbol.Length > 0 ? g.ScriptSymbol : g.BareSymbol, g.InstrumentKey))).ToList();
        // House book: positive = trader loss = house profit.
        // The book figure anchors against the server total_profit on the first paint, so at that instant it
        // reads the server figure; thereafter it tracks live marks: total_profit + (sum of group P/L - the pinned mark).
        var liveBook = _houseBook ? liveGroups.Select(row => row with { Pl = -row.Pl, PlPercent = -row.PlPercent }).ToList() : liveGroups;
        // With a User/Exchange/Symbol filter the footer is the clipped book: the visible rows' own summed P/L
        // and no realised/brokerage, which have no per-row clip.
        var filteredView = (user is not null && user.Id > 0) || exchange is not null || symbol is not null;
        var m2m = liveBook.Sum(g => g.Pl);
        double bookTotal;
        if (filteredView) bookTotal = m2m;
        else
        {
            // This is the unfiltered anchor. Example: server total 1000 with summed P/L 200 pins
            // the snap at 200 and shows 1000; a later sum of 250 shows 1000 + 50 = 1050. Filtered
            // paints leave the pin untouched.
            if (!_m2mPinned) { _m2mSnap = m2m; _m2mPinned = true; }
            bookTotal = (_bookTotal ?? m2m) + (m2m - _m2mSnap);
        }
        Fill(liveBook, bookTotal, m2m,
            realised: filteredView ? 0 : _realised, brk: filteredView ? 0 : _brk);
    }

    // Client-side user filtering over the single fetched payload: keeps only that user's legs and
    // recomputes the group's quantity, average rate and P/L from them.
    private static PositionGroup ClipUser(PositionGroup g, long userId)
    {
        // The average is quantity-weighted. Example: 10@100 and 30@120 give 40@115. A zero
        // quantity gives average 0, and a zero margin gives 0%.
        var legs = g.Legs.Where(l => l.UserId == userId).ToList();
        if (legs.Count == 0) return g with { Quantity = 0, Legs = Array.Empty<PositionLeg>() };
        var q = legs.Sum(l => l.Qty);
        var avg = q > 0 ? legs.Sum(l => l.AvgRate * l.Qty) / q : 0;
        var pl = legs.Sum(l => l.Pl);
        var margin = legs.Sum(l => l.Margin);
        return g with
        {
            Quantity = q, AvgRate = avg, Pl = pl,
            PlPercent = margin > 0 ? pl / margin * 100 : 0,
            Legs = legs,
        };
    }

    private List<PositionGroup> _shown = new();
    private bool _m2mPinned;          // true once _m2mSnap holds the anchor total a book-wide M2M extrapolates from

    // Value updates over the shown rows when the layout is unchanged: cells are overwritten
    // in place, so the scroll position survives instead of jumping to the top every tick. A structural change
    // (rows/exchange/symbol/side) falls back to the clear-and-add rebuild.
    private void Fill(IReadOnlyList<PositionGroup> groups, double? bookTotal = null, double m2m = 0, double realised = 0, double brk = 0)
    {
        // The in-place path needs the same count and the same exchange/symbol/side in each row
        // position; otherwise rows are rebuilt.
        var inPlace = _shown.Count == groups.Count && Grid.Rows.Count == groups.Count;
        if (inPlace)
            for (var i = 0; i < groups.Count; i++)
            {
                var a = groups[i]; var b = _shown[i];
                if (!string.Equals(a.Exchange, b.Exchange, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(a.Symbol, b.Symbol, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(a.Side, b.Side, StringComparison.OrdinalIgnoreCase)) { inPlace = false; break; }
            }
        if (inPlace)
        {
            for (var i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                var row = Grid.Rows[i];
                row.Cells[4].Value = g.Quantity.ToString("0.##", Draw.In);
                row.Cells[5].Value = Num2(g.AvgRate);
                row.Cells[6].Value = ClosePx(g);
                row.Cells[7].Value = Num2(g.Pl);
                // Anything that rounds to 0.00 gets the neutral colour, so colour and text agree.
                var plColor = Math.Abs(g.Pl) < 0.005 ? Theme.TextDark : g.Pl > 0 ? Theme.Up : Theme.Down;
                row.Cells[7].Style.ForeColor = plColor;
            }
            // _shown is refreshed so a View click opens the latest legs for that row.
            _shown = groups.ToList();
            var shownTotal = bookTotal ?? groups.Sum(g => g.Pl);
            PaintBook(shownTotal, m2m, realised, brk);
            return;
        }
        _shown = groups.ToList();
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var g in groups)
        {
            var idx = Grid.Rows.Add(ViewIcon(), g.Exchange, g.Symbol, g.Side, g.Quantity.ToString("0.##", Draw.In), Num2(g.AvgRate), ClosePx(g), Num2(g.Pl));
            var r = Grid.Rows[idx];
            // Side is compared case-sensitively here, although the in-place check ignores case.
            r.Cells[3].Style.ForeColor = g.Side == "BUY" ? Theme.Up : Theme.Down;
            r.Cells[3].Style.Font = Theme.Ui(9f, FontStyle.Bold);
            var plColor = Math.Abs(g.Pl) < 0.005 ? Theme.TextDark : g.Pl > 0 ? Theme.Up : Theme.Down;
            r.Cells[7].Style.ForeColor = plColor;
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
        var total = bookTotal ?? groups.Sum(g => g.Pl);
        PaintBook(total, m2m, realised, brk);
    }

    // Username / Exchange / Symbol reset to "All", then the book reloads.
    protected override void ClearFilters()
    {
        foreach (var c in new[] { _user, _exchange, _symbol })
            if (c.Items.Count > 0) c.SelectedIndex = 0;
        // This is fire-and-forget; ViewAsync handles network errors itself.
        _ = ViewAsync();
    }

    // A modal list of who holds this position: Username / Quantity / Average Rate / Profit / Loss,
    // one row per leg.
    private void ShowUsers(PositionGroup g)
    {
        // Disposing the dialog also disposes the grid added to it.
        using var dlg = new Form
        {
            Text = $"{g.Exchange}  {g.Symbol}  -  {g.Side}",
            AutoScaleMode = AutoScaleMode.None,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowIcon = false,
            BackColor = Color.White, ClientSize = new Size(S(520), S(330)), Font = Theme.Ui(9f),
        };
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
            BorderStyle = BorderStyle.None, BackgroundColor = Color.White,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            EnableHeadersVisualStyles = false, ColumnHeadersHeight = S(28), ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            Font = Theme.Ui(9f),
        };
        grid.RowTemplate.Height = S(26);
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 243, 248);
        grid.ColumnHeadersDefaultCellStyle.Font = Theme.Ui(8.5f, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(238, 243, 248);
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.Black;
        foreach (var h in new[] { "Username", "Quantity", "Average Rate", "Profit / Loss" }) grid.Columns.Add(h, h);
        for (var i = 1; i < 4; i++)
        {
            grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        foreach (var leg in g.Legs)
        {
            // Legs take the same sign flip as the rows, so the dialog totals agree with the main
            // grid.
            var pl = _houseBook ? -leg.Pl : leg.Pl;   // house convention for staff
            var idx = grid.Rows.Add(leg.Username, leg.Qty.ToString("0.##", Draw.In), Num2(leg.AvgRate), Num2(pl));
            grid.Rows[idx].Cells[3].Style.ForeColor = Math.Abs(pl) < 0.005 ? Color.Black : pl > 0 ? Theme.Up : Theme.Down;
        }
        grid.ClearSelection();
        dlg.Controls.Add(grid);
        dlg.ShowDialog(FindForm()!);
    }
}
