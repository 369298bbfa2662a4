using System.Text.Json;

using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// Market Watch screen: a grid of watched instruments with Exchange/Script
/// filters and a search box. Rows are updated from the shared live feed when
/// one is available, otherwise by a 400ms poll of the server that only runs
/// while the page is attached, visible and has a window handle (see ArmPoll).
/// A manual Refresh button reloads on demand. Bid/Ask and Buy/Sell quantity
/// cells flash green or red for a moment after each tick; the narrow strip
/// and triangle at the far left show the row's last direction.
/// </summary>
public sealed class MarketWatchPage : Panel
{
    private readonly ApiClient _api;
    private readonly LiveMarketHub? _quotes;
    private readonly bool _preview;
    private const string AllExchanges = "Exchange";
    private const string AllScripts = "Script";
    private const int ColArrow = 0;
    private const int ColSymbol = 2;
    private const int ColBuyQty = 4;
    private const int ColBid = 5;
    private const int ColAsk = 6;
    private const int ColSellQty = 7;
    private readonly ComboBox _exchange = MakeCombo();
    private readonly ComboBox _script = MakeCombo();
    private readonly TextBox _search = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly PictureBox _refresh = new()
    {
        Cursor = Cursors.Hand,
        SizeMode = PictureBoxSizeMode.CenterImage,
        BackColor = Color.White
    };
    private readonly Label _status = new()
    {
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Color.FromArgb(70, 70, 70)
    };
    private readonly Panel _bar = new() { BackColor = Color.White };
    private readonly DataGridView _grid = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 400 };
    /// <summary>Row key -> first-seen order, so rows keep a stable sequence
    /// instead of reshuffling on every update.</summary>
    private readonly Dictionary<string, int> _order = new();
    /// <summary>Per-row tick memory: last-seen Bid/Ask/Ltp/BuyQty/SellQty and
    /// which direction each cell last ticked, with the moment the flash ends.
    /// Keyed by row identity so it survives grid rebuilds.</summary>
    private readonly Dictionary<string, TickMem> _ticks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Fast timer, separate from the data refresh, that clears
    /// expired flash backgrounds. See ExpireFlashes.</summary>
    private readonly System.Windows.Forms.Timer _flash = new() { Interval = 80 };
    private List<WatchRow> _rows = new();
    private bool _started;
    private bool _loading;
    private bool _syncing;
    private const string Dash = "—";  // em dash
    // Green = price up, red = price down.
    private static readonly Color Up = Color.FromArgb(0, 168, 58);   // green = up
    private static readonly Color Down = Color.FromArgb(220, 28, 28); // red = down
    private static readonly Color UpFlash = Color.FromArgb(50, 230, 90);   // Bid/Ask tick: green
    private static readonly Color DownFlash = Color.FromArgb(255, 60, 60); // Bid/Ask tick: red

    private static int S(int v) => Dpi.S(v);

    public MarketWatchPage(ApiClient api, Session session, LiveMarketHub? quotes = null)
    {
        _api = api;
        _quotes = quotes;
        _preview = session.Token == "preview";
        Dock = DockStyle.Fill;
        BackColor = Color.Black;
        Font = Theme.Ui(9f);
        BuildGrid();
        BuildBar();          // root-level so the grid can dock Fill
        // The grid is added before the bar on purpose: WinForms docks the last-added control
        // first, so the bar takes the top strip and the grid fills what is left.
        Controls.Add(_grid);
        Controls.Add(_bar);
        SetList(_exchange, [AllExchanges]);
        SetList(_script, [AllScripts]);
        // The script list depends on the chosen exchange, so it is rebuilt before rendering.
        _exchange.SelectedIndexChanged += (_, _) => { if (!_syncing) { RefreshScriptList(); Render(); } };
        _script.SelectedIndexChanged += (_, _) => { if (!_syncing) Render(); };
        _search.TextChanged += (_, _) => Render();
        _refresh.Click += async (_, _) => await LoadAsync(manual: true);
        if (_quotes != null)
        {
            // The shared live feed updates rows as prices tick; no polling.
            _quotes.Updated += OnQuotes;
        }
        else
        {
            // A tick that arrives while a load is still running is skipped, not queued.
            _timer.Tick += async (_, _) => { if (Visible && !_loading) await LoadAsync(manual: false); };
        }

        // Polling runs only while the page is visible, attached to a parent
        // and has a real window handle.
        HandleCreated += (_, _) => ArmPoll();
        VisibleChanged += (_, _) => ArmPoll();
        ParentChanged += (_, _) => ArmPoll();
        _flash.Tick += (_, _) => ExpireFlashes();
    }

    private void ArmPoll()
    {
        // In preview mode only one sample load happens. Once started, both timers stay off for
        // good, and later visibility changes don't restart them.
        if (IsDisposed || (_preview && _started)) { _timer.Enabled = false; _flash.Enabled = false; return; }
        var live = Visible && IsHandleCreated && Parent != null;
        // The 400ms poll only runs when there is no live feed.
        _timer.Enabled = live && _quotes == null;
        _flash.Enabled = live;
        if (live && !_started)
        {
            // Set before loading, so a HandleCreated/VisibleChanged/ParentChanged that fires
            // during the first load cannot start a second one.
            _started = true;
            // Populate from the live feed's current rows when it has any;
            // otherwise load from the server.
            if (_quotes is { Rows.Count: > 0 }) ApplyRows(_quotes.Rows);
            else _ = LoadAsync(manual: true);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribe so the shared hub no longer calls OnQuotes on a disposed page.
            if (_quotes != null) _quotes.Updated -= OnQuotes;
            _timer.Dispose();
            _flash.Dispose();
        }
        base.Dispose(disposing);
    }

    private static ComboBox MakeCombo() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.White,
        MaxDropDownItems = 16
    };

    private void BuildBar()
    {
        _bar.Dock = DockStyle.Top;
        _bar.Height = S(30);
        foreach (var c in new Control[] { _exchange, _script, _search })
            c.Font = Theme.Ui(8.5f);
        _status.Font = Theme.Ui(8.5f);
        _refresh.Image = RefreshIcon(S(20));
        _bar.Controls.AddRange(new Control[] { _exchange, _script, _search, _refresh, _status });
        _bar.Resize += (_, _) => LayoutBar();
        LayoutBar();
    }

    private void LayoutBar()
    {
        var y = S(4);
        var h = S(22);
        var x = S(4);
        var gap = S(4);
        _exchange.SetBounds(x, y, S(80), h); x += S(80) + gap;
        _script.SetBounds(x, y, S(120), h); x += S(120) + gap;
        _search.SetBounds(x, y, S(130), h); x += S(130) + S(6);
        _refresh.SetBounds(x, y - S(1), S(24), S(24)); x += S(24) + S(10);
        _status.SetBounds(x, y, Math.Max(S(50), _bar.Width - x - S(8)), h);
    }

    /// <summary>Flat refresh glyph: a blue disc with a white open ring and
    /// arrow head, drawn once and set on the button.</summary>
    private static Bitmap RefreshIcon(int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var ring = new SolidBrush(Color.FromArgb(0, 120, 215));
        // Drawn at size-1 so the antialiased edge stays inside the bitmap.
        g.FillEllipse(ring, 0, 0, size - 1, size - 1);
        var pad = size * 0.27f;
        var rect = new RectangleF(pad, pad, size - 2 * pad, size - 2 * pad);
        using var pen = new Pen(Color.White, Math.Max(1.5f, size / 11f));
        // Starting at -60° and sweeping 280° leaves an 80° opening between -60° and +20°.
        g.DrawArc(pen, rect, -60, 280); // gap at the top-right for the arrow
        // Arrow head at the gap's end (~ -60deg on the ring).
        var cx = size / 2f;
        var cy = size / 2f;
        var r = rect.Width / 2f;
        // GDI+ angles run clockwise with y pointing down, so -60° lies up and to the right of
        // centre, at the arc's start.
        var a = -60 * Math.PI / 180.0;
        var ex = cx + (float)(r * Math.Cos(a));
        var ey = cy + (float)(r * Math.Sin(a));
        var head = size * 0.18f;
        g.FillPolygon(Brushes.White, new[]
        {
            new PointF(ex + head, ey - head * 0.2f),
            new PointF(ex - head * 0.2f, ey - head * 1.1f),
            new PointF(ex - head * 0.4f, ey + head * 0.7f)
        });
        return bmp;
    }

    private void BuildGrid()
    {
        // DoubleBuffered is not public on DataGridView, so it is set through reflection. If the
        // property is not found, the grid is simply left unbuffered.
        var doubleBuffered = typeof(DataGridView).GetProperty("DoubleBuffered",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        doubleBuffered?.SetValue(_grid, true);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.BorderStyle = BorderStyle.None;
        _grid.BackgroundColor = Color.Black;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.None;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = S(24);
        _grid.RowTemplate.Height = S(20);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ScrollBars = ScrollBars.Both;
        // Terminal-style panel: no cell borders, light-blue header, dark rows.
        _grid.Font = Theme.Ui(9f, FontStyle.Bold);
        var head = _grid.ColumnHeadersDefaultCellStyle;
        head.BackColor = Color.FromArgb(238, 243, 248);
        head.ForeColor = Color.Black;
        head.Font = Theme.Ui(8f, FontStyle.Bold);
        head.SelectionBackColor = head.BackColor;
        head.SelectionForeColor = head.ForeColor;
        head.Alignment = DataGridViewContentAlignment.MiddleLeft;
        head.WrapMode = DataGridViewTriState.False; // single-line headers
        head.Padding = new Padding(S(3), 0, S(3), 0);
        var cell = _grid.DefaultCellStyle;
        cell.BackColor = Color.Black;
        cell.ForeColor = Color.White; // prices white; Symbol coloured per row below
        // Dark blue-grey selection marker so the highlighted row is obvious against black.
        cell.SelectionBackColor = Color.FromArgb(40, 60, 110);
        cell.SelectionForeColor = Color.White;
        cell.Padding = new Padding(S(3), 0, S(3), 0);
        void Col(string name, float weight, int min, bool right)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = name, FillWeight = weight, MinimumWidth = S(min), SortMode = DataGridViewColumnSortMode.NotSortable };
            if (right)
            {
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            _grid.Columns.Add(c);
        }
        // Column 0 is a narrow direction indicator with no header text: a
        // coloured strip plus a triangle, owner-drawn in CellPainting below.
        Col("", 2, 22, false);
        Col("EXCHANGE", 6, 78, false);
        Col("SYMBOL", 10, 100, false);
        Col("EXPIRY", 8, 84, false);
        Col("BUY QTY", 6, 62, right: true);
        Col("BUY PRICE", 7, 74, right: true);
        Col("SELL PRICE", 7, 74, right: true);
        Col("SELL QTY", 6, 62, right: true);
        Col("LTP", 7, 74, right: true);
        Col("NET CHANGE", 7, 96, right: true);
        Col("OPEN", 7, 70, right: true);
        Col("HIGH", 7, 70, right: true);
        Col("LOW", 7, 70, right: true);
        Col("CLOSE", 7, 70, right: true);
        Col("LTT", 10, 130, right: false);
        Col("LUT", 10, 130, right: false);
        _grid.Columns[ColArrow].Frozen = false;

        _grid.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            // Buy Qty / Buy Price / Sell Price / Sell Qty: per-cell tick
            // flash, painted as a whole-cell colour.
            if (e.ColumnIndex is ColBuyQty or ColBid or ColAsk or ColSellQty)
            {
                PaintFlashCell(e);
                return;
            }
            if (e.ColumnIndex != ColArrow) return;
            // Passing true paints the selection background as well, so a selected row stays
            // highlighted under the strip.
            e.PaintBackground(e.CellBounds, true);
            var mem = _grid.Rows[e.RowIndex].Tag as TickMem;
            // With no memory or no direction yet, the row is drawn as up.
            var down = (mem != null && mem.Strip != 0 ? mem.Strip : 1) < 0;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var strip = new SolidBrush(down ? Down : Up))
                g.FillRectangle(strip, e.CellBounds.X, e.CellBounds.Y, Math.Max(3, S(4)), e.CellBounds.Height);
            // Triangle (no text), pointing up for a gainer, down for a loser.
            var cx = e.CellBounds.X + e.CellBounds.Width / 2f + S(2);
            var cy = e.CellBounds.Y + e.CellBounds.Height / 2f;
            var half = S(6);
            var h = S(5);
            PointF[] tri = down
                ? new[] { new PointF(cx - half, cy - h), new PointF(cx + half, cy - h), new PointF(cx, cy + h) }
                : new[] { new PointF(cx - half, cy + h), new PointF(cx + half, cy + h), new PointF(cx, cy - h) };
            using var glyph = new SolidBrush(down ? Down : Up);
            g.FillPolygon(glyph, tri);
            // Handled stops the default painting, which would otherwise draw over the strip and
            // triangle.
            e.Handled = true;
        };
    }

    private async Task LoadAsync(bool manual)
    {
        // Guards against overlapping loads from the poll and the Refresh button. A call made while
        // a load is running is dropped, not queued.
        if (_loading) return;
        _loading = true;
        if (manual) SetStatus("Loading…");
        try
        {
            MarketWatchData data;
            if (_preview)
            {
                await Task.Delay(100);
                data = MarketWatchData.Sample();
            }
            else
            {
                var url = "api/market/live?watchlist=1&slim=1&limit=0&include_sgx=1";
                // A manual load waits up to 20 s. A background poll gives up after 6 s so it
                // doesn't pile up behind the 400 ms timer.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(manual ? 20 : 6));
                using var doc = await _api.GetJsonAsync(url, cts.Token);
                data = MarketWatchData.Parse(doc.RootElement);
            }
            // The page may have been disposed while the request was awaited; in that case the
            // result is discarded.
            if (IsDisposed) return;
            ApplyRows(data.Rows, manual);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Errors are shown only for manual loads, so background polls fail silently and retry
            // on the next tick. Other exception types are not caught here.
            if (manual) SetStatus(ex is ApiException ? ex.Message : "Cannot reach the server.", true);
        }
        finally
        {
            // Left set after disposal, so any late timer tick or click still sees a load in
            // progress and returns.
            if (!IsDisposed) _loading = false;
        }
    }

    private void OnQuotes()
    {
        // Updates that arrive while hidden are skipped entirely, so tick memory is not advanced
        // and no flash starts for them.
        if (IsDisposed || !Visible || _quotes == null) return;
        ApplyRows(_quotes.Rows);
    }

    private void ApplyRows(IReadOnlyList<WatchRow> rows, bool rebuild = false)
    {
        var added = false;
        // Each new key gets the next number (the current count), so the first row seen gets 0, the
        // next 1, and so on. Keys are never removed, so an instrument that drops out and comes
        // back keeps its old place. `added` is true if any key in this batch is new.
        foreach (var r in rows) added |= _order.TryAdd(RowKey(r), _order.Count);
        // OrderBy is stable, and every key is unique here, so the display order depends only on
        // first-seen order, not on the order the source sends.
        _rows = rows.OrderBy(r => _order[RowKey(r)]).ToList();
        // Full rebuild only when asked to or on first load; otherwise the
        // existing rows are patched in place so selection and scroll stay.
        if (rebuild || _grid.Rows.Count == 0)
        {
            RefreshChoices();
            Render();
        }
        else
        {
            if (added) RefreshChoices();   // a new instrument can be filtered at once
            PatchGrid();
        }
        SetStatus(_rows.Count == 0 ? "Market Watch is empty." : "");
    }

    /// <summary>
    /// An Id of 0 means "no id", so the row falls back to a composite of exchange, symbol and
    /// expiry. Row order and tick memory are both keyed by this string.
    /// </summary>
    private static string RowKey(WatchRow r) => r.Id != 0 ? r.Id.ToString() : $"{r.Exchange}|{r.Symbol}|{r.Expiry}";

    /// <summary>
    /// Index 0 is the placeholder entry ("Exchange"/"Script"), which stands for "no filter", so it
    /// maps to null.
    /// </summary>
    private string? SelectedExchange => _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;

    private string? SelectedScript => _script.SelectedIndex > 0 ? (string)_script.SelectedItem! : null;

    private void RefreshChoices()
    {
        var ex = SelectedExchange;
        SetList(_exchange, new[] { AllExchanges }.Concat(_rows.Select(r => r.Exchange).Where(s => s.Length > 0)
            .Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase)).ToList(), ex);
        RefreshScriptList();
    }

    private void RefreshScriptList()
    {
        var sym = SelectedScript;
        var ex = SelectedExchange;
        SetList(_script, new[] { AllScripts }.Concat(_rows.Where(r => ex == null || r.Exchange == ex)
            .Select(r => r.Symbol).Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase)).ToList(), sym);
    }

    private List<WatchRow> VisibleRows()
    {
        var ex = SelectedExchange;
        var sym = SelectedScript;
        var q = _search.Text.Trim();
        // Combo filters need an exact, case-sensitive match. The search box matches a
        // case-insensitive substring of either symbol or exchange.
        return _rows.Where(r =>
            (ex == null || r.Exchange == ex) &&
            (sym == null || r.Symbol == sym) &&
            (q.Length == 0 || r.Symbol.Contains(q, StringComparison.OrdinalIgnoreCase)
                           || r.Exchange.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// Invariant culture, at most two decimals, no trailing zeros: 100 → "100", 1.5 → "1.5", 2.256
    /// → "2.26". The separator is always '.'.
    /// </summary>
    private static string N(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private void FillRow(DataGridViewRow row, WatchRow r)
    {
        // Values are positional and must follow the column order added in BuildGrid (arrow,
        // exchange, symbol, expiry, buy qty, …, LUT).
        row.SetValues(
            "", //  column is purely a drawn indicator strip, no text
            r.Exchange,
            r.Symbol,
            r.Expiry.Length > 0 ? r.Expiry : Dash,
            r.BuyQty > 0 ? N(r.BuyQty) : Dash,
            N(r.Bid),
            N(r.Ask),
            r.SellQty > 0 ? N(r.SellQty) : Dash,
            N(r.Ltp),
            N(r.Change),
            N(r.Open),
            N(r.High),
            N(r.Low),
            N(r.Close),
            r.Ltt.Length > 0 ? r.Ltt : Dash,
            r.Lut.Length > 0 ? r.Lut : Dash);
        // Compare against memory and light up any Bid/Ask tick.
        var mem = UpdateTicks(r);
        // Until a tick sets a direction, the strip follows the net change.
        if (mem.Strip == 0) mem.Strip = r.Change < 0 ? -1 : 1;
        row.Tag = mem;
        // Symbol cell: red when the net change is negative, green otherwise.
        var symStyle = row.Cells[ColSymbol].Style;
        // The selection colour matches the fill, so a selected row still shows red/green on the
        // symbol.
        symStyle.BackColor = r.Change < 0 ? Down : Up;
        symStyle.SelectionBackColor = symStyle.BackColor;
        symStyle.ForeColor = Color.White;
        // Bid/Ask and quantity cells: a recent tick's direction shows as a
        // flash colour, otherwise neutral — see IsFlashing.
        ApplyFlashStyle(row.Cells[ColBid], mem.BidDir, mem.BidUntil);
        ApplyFlashStyle(row.Cells[ColAsk], mem.AskDir, mem.AskUntil);
        ApplyFlashStyle(row.Cells[ColBuyQty], mem.BuyQtyDir, mem.BuyQtyUntil);
        ApplyFlashStyle(row.Cells[ColSellQty], mem.SellQtyDir, mem.SellQtyUntil);
    }

    /// <summary>Tick direction between two values, ignoring differences
    /// inside a deadband that grows with the size of the price.</summary>
    private static int DirOf(double now, double prev)
    {
        var scale = Math.Max(Math.Abs(now), Math.Abs(prev));
        // The deadband grows by a factor of ten at each price step. Example: at 1234.5 the
        // deadband is 0.005, so a move to 1234.504 (d = 0.004) gives 0; at 5.0 the deadband is
        // 0.00005, so a move to 5.001 gives +1.
        var eps = scale < 10 ? 0.00005 : scale < 100 ? 0.0005 : 0.005;
        var d = now - prev;
        return d > eps ? 1 : d < -eps ? -1 : 0;
    }

    /// <summary>Compares this update's values to the remembered ones; a change
    /// records its direction and starts a short flash for that cell. The first
    /// sighting of a row only seeds the memory.</summary>
    private TickMem UpdateTicks(WatchRow r)
    {
        var key = RowKey(r);
        if (!_ticks.TryGetValue(key, out var mem)) { mem = new TickMem(); _ticks[key] = mem; }
        // The first sighting only stores the values and returns before any comparison, so rows
        // never flash on initial load.
        if (!mem.Seeded) { mem.Bid = r.Bid; mem.Ask = r.Ask; mem.Ltp = r.Ltp; mem.BuyQty = r.BuyQty; mem.SellQty = r.SellQty; mem.Seeded = true; return mem; }
        var now = DateTime.UtcNow;
        var bd = DirOf(r.Bid, mem.Bid);
        var ad = DirOf(r.Ask, mem.Ask);
        var ld = DirOf(r.Ltp, mem.Ltp);
        var bqd = DirOf(r.BuyQty, mem.BuyQty);
        var sqd = DirOf(r.SellQty, mem.SellQty);
        // When both Bid and Ask tick, the Ask assignment on the next line runs last, so Ask's
        // direction wins for the strip.
        if (bd != 0) { mem.BidDir = bd; mem.Strip = bd; mem.BidUntil = now.AddMilliseconds(700); }
        // The else branch belongs to this Ask test. LTP sets the strip only when both Bid and Ask
        // are flat.
        if (ad != 0) { mem.AskDir = ad; mem.Strip = ad; mem.AskUntil = now.AddMilliseconds(700); }
        else if (ld != 0 && bd == 0) mem.Strip = ld; // LTP ticked while Bid/Ask flat
        if (bqd != 0) { mem.BuyQtyDir = bqd; mem.BuyQtyUntil = now.AddMilliseconds(700); }
        if (sqd != 0) { mem.SellQtyDir = sqd; mem.SellQtyUntil = now.AddMilliseconds(700); }
        // Memory is overwritten only after all five comparisons, so every direction is measured
        // against the previous update.
        mem.Bid = r.Bid; mem.Ask = r.Ask; mem.Ltp = r.Ltp; mem.BuyQty = r.BuyQty; mem.SellQty = r.SellQty;
        return mem;
    }

    /// <summary>Remembered per row: last values, which direction each
    /// cell last ticked, and when each flash stops showing.</summary>
    private sealed class TickMem
    {
        public double Bid, Ask, Ltp, BuyQty, SellQty;
        public int BidDir, AskDir;
        /// <summary>Direction of the last Buy QTY / Sell QTY change (+1 up, -1 down), 0 = never changed.</summary>
        public int BuyQtyDir, SellQtyDir;
        /// <summary>
        /// Row direction for the indicator column: +1 up, -1 down, 0 until first set. FillRow seeds
        /// it from the net change, and after that only ticks change it.
        /// </summary>
        public int Strip;
        public DateTime BidUntil, AskUntil;
        public DateTime BuyQtyUntil, SellQtyUntil;
        public bool Seeded;
    }

    /// <summary>Still inside its flash window?</summary>
    private static bool IsFlashing(int dir, DateTime until) => dir != 0 && until != default && DateTime.UtcNow < until;

    /// <summary>Style for a Bid/Ask or quantity cell given its last-tick
    /// direction: green/red while the tick is recent, neutral white-on-black
    /// otherwise.</summary>
    private static void ApplyFlashStyle(DataGridViewCell cell, int dir, DateTime until)
    {
        if (!IsFlashing(dir, until))
        {
            cell.Style.BackColor = Color.Black;
            cell.Style.ForeColor = Color.White;
            cell.Style.SelectionBackColor = Color.FromArgb(40, 60, 110);
            cell.Style.SelectionForeColor = Color.White;
            return;
        }
        var bg = dir > 0 ? UpFlash : DownFlash;
        cell.Style.BackColor = bg;
        cell.Style.ForeColor = Color.White;
        // Keep the selected cell in the same flash colour.
        cell.Style.SelectionBackColor = bg;
        cell.Style.SelectionForeColor = Color.White;
    }

    /// <summary>Owner-draws a Buy Qty/Buy Price/Sell Price/Sell Qty cell: a
    /// flat fill over the whole cell in its flash or neutral colour, then the
    /// value right-aligned in white.</summary>
    private void PaintFlashCell(DataGridViewCellPaintingEventArgs e)
    {
        var mem = _grid.Rows[e.RowIndex].Tag as TickMem;
        int dir = 0;
        DateTime until = default;
        if (mem != null)
        {
            switch (e.ColumnIndex)
            {
                case ColBuyQty: dir = mem.BuyQtyDir; until = mem.BuyQtyUntil; break;
                case ColBid: dir = mem.BidDir; until = mem.BidUntil; break;
                case ColAsk: dir = mem.AskDir; until = mem.AskUntil; break;
                case ColSellQty: dir = mem.SellQtyDir; until = mem.SellQtyUntil; break;
            }
        }
        var bg = IsFlashing(dir, until) ? (dir > 0 ? UpFlash : DownFlash) : Color.Black;
        var g = e.Graphics;
        using (var back = new SolidBrush(bg))
            g.FillRectangle(back, e.CellBounds);
        // FormattedValue can be null for a cell with no value; it is drawn as empty text.
        var text = Convert.ToString(e.FormattedValue) ?? "";
        TextRenderer.DrawText(g, text, e.CellStyle?.Font ?? _grid.Font,
            e.CellBounds, Color.White,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        e.Handled = true;
    }

    /// <summary>Fast tick (see _flash) that clears expired flashes and
    /// restyles the affected cells. When nothing has expired it does only
    /// one time comparison per remembered row.</summary>
    private void ExpireFlashes()
    {
        if (_grid.Rows.Count == 0 || _rows.Count == 0) return;
        var now = DateTime.UtcNow;
        var any = false;
        foreach (var m in _ticks.Values)
        {
            // Only the end time is cleared and the direction is kept. With until back at default,
            // IsFlashing returns false until the next tick sets a new window.
            if (m.BidUntil != default && m.BidUntil <= now) { m.BidUntil = default; any = true; }
            if (m.AskUntil != default && m.AskUntil <= now) { m.AskUntil = default; any = true; }
            if (m.BuyQtyUntil != default && m.BuyQtyUntil <= now) { m.BuyQtyUntil = default; any = true; }
            if (m.SellQtyUntil != default && m.SellQtyUntil <= now) { m.SellQtyUntil = default; any = true; }
        }
        if (!any) return;
        var visible = VisibleRows();
        // Grid row i is assumed to be VisibleRows()[i]. If the counts differ that mapping is
        // unknown, so nothing is restyled this pass.
        if (visible.Count != _grid.Rows.Count) return; // grid mid-rebuild; next data tick patches everything anyway
        for (var i = 0; i < visible.Count; i++)
        {
            if (!_ticks.TryGetValue(RowKey(visible[i]), out var m)) continue;
            var cells = _grid.Rows[i].Cells;
            ApplyFlashStyle(cells[ColBid], m.BidDir, m.BidUntil);
            ApplyFlashStyle(cells[ColAsk], m.AskDir, m.AskUntil);
            ApplyFlashStyle(cells[ColBuyQty], m.BuyQtyDir, m.BuyQtyUntil);
            ApplyFlashStyle(cells[ColSellQty], m.SellQtyDir, m.SellQtyUntil);
        }
        // The arrow column is repainted too, since its strip and triangle read the same tick
        // memory.
        _grid.InvalidateColumn(ColArrow);
        _grid.InvalidateColumn(ColBuyQty);
        _grid.InvalidateColumn(ColBid);
        _grid.InvalidateColumn(ColAsk);
        _grid.InvalidateColumn(ColSellQty);
    }

    private void Render()
    {
        var view = VisibleRows();
        // Returns -1 when there are no rows. Restoring only for values above 0 also skips the
        // default top position.
        var keepScroll = _grid.FirstDisplayedScrollingRowIndex;
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var r in view)
        {
            var i = _grid.Rows.Add();
            FillRow(_grid.Rows[i], r);
        }
        // Cleared after rebuilding so that no row appears selected after a filter change or
        // reload.
        _grid.ClearSelection();
        _grid.ResumeLayout();
        if (keepScroll > 0 && keepScroll < _grid.Rows.Count)
        {
            _grid.FirstDisplayedScrollingRowIndex = keepScroll;
        }
    }

    /// <summary>
    /// Updates the existing rows' cell values in place when the row set
    /// hasn't changed (see ApplyRows), so routine updates keep the selected
    /// row and scroll position instead of rebuilding the grid.
    /// </summary>
    private void PatchGrid()
    {
        var visible = VisibleRows();
        // A count check alone cannot catch a same-size swap of rows; the per-index identity check
        // below covers that.
        if (visible.Count != _grid.Rows.Count)
        {
            // Filter/exchange selection changed what's shown; a full rebuild
            // IS the correct behaviour here, not a refresh glitch.
            Render();
            return;
        }
        for (var i = 0; i < visible.Count; i++)
        {
            var r = visible[i];
            var row = _grid.Rows[i];
            // Identity is compared on symbol and exchange only (column 1 is EXCHANGE), ignoring
            // case.
            if (!string.Equals(Convert.ToString(row.Cells[ColSymbol].Value), r.Symbol, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Convert.ToString(row.Cells[1].Value), r.Exchange, StringComparison.OrdinalIgnoreCase))
            {
                // Row identity at this index changed; rebuild rather than
                // paint the wrong symbol's data into a reused row.
                Render();
                return;
            }
            FillRow(row, r);
        }
        _grid.InvalidateColumn(ColArrow);
        _grid.InvalidateColumn(ColBuyQty);
        _grid.InvalidateColumn(ColBid);
        _grid.InvalidateColumn(ColAsk);
        _grid.InvalidateColumn(ColSellQty);
    }

    private void SetList(ComboBox box, IReadOnlyList<string> items, string? keep = null)
    {
        // Raised while the items are rebuilt, so the combos' SelectedIndexChanged handlers skip
        // Render and don't fire once per intermediate state.
        _syncing = true;
        box.BeginUpdate();
        box.Items.Clear();
        foreach (var it in items) box.Items.Add(it);
        box.EndUpdate();
        // Resetting to -1 first means the final assignment is always a real index change.
        box.SelectedIndex = -1; // force the change event even if index 0 again
        var k = keep == null ? -1 : box.Items.IndexOf(keep);
        // Keeps the previous choice if it is still offered; otherwise falls back to the
        // placeholder at index 0.
        box.SelectedIndex = k >= 0 ? k : (box.Items.Count > 0 ? 0 : -1);
        if (box.SelectedItem != null) box.Text = box.SelectedItem.ToString();
        _syncing = false;
    }

    private void SetStatus(string text, bool error = false)
    {
        _status.ForeColor = error ? Color.FromArgb(170, 30, 30) : Color.FromArgb(70, 70, 70);
        _status.Text = text;
    }
}
