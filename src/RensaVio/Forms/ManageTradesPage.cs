/*
 * Builds a trade-log report page whose filter controls feed LoadAsync, which builds query strings,
 * fetches one or more JSON pages, merges and filters them locally, and hands the list to Show to
 * fill the grid. The unnarrowed result is kept in _loaded, so the advanced filter (IP/device,
 * minimum duration, minimum P/L) can narrow or restore it without another request; _advance
 * remembers whether it applies to later loads. The Live toggle runs an 8-second timer that re-runs
 * ViewAsync, and Busy keeps loads from overlapping. After each load the symbol list grows from the
 * returned rows, and HTML export writes only the visible grid columns.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Text;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;
using static RensaVio.UI.Dpi;
using static RensaVio.UI.Theme;

namespace RensaVio.Forms;

/// <summary>Manage Trades — the trade log, one row per trade order.
/// Filtered server side by user, exchange, symbol and status, so a wide
/// period can be read in a single paged request.</summary>
public sealed class ManageTradesPage : ReportPageBase
{
    /// <summary>
    /// Live switch; its CheckedChanged handler enables _tick, which re-runs the view periodically.
    /// </summary>
    private readonly Toggle _live = new();
    private readonly DateTimePicker _from = MakeDate();
    private readonly DateTimePicker _to = MakeDate();
    private readonly Toggle _time = new();
    private readonly ComboBox _user = MakeCombo();
    private readonly ComboBox _status = MakeCombo();
    private readonly ComboBox _orderType = MakeCombo();
    private readonly ComboBox _side = MakeCombo();
    private readonly ComboBox _exchange = MakeCombo();
    private readonly ComboBox _symbol = MakeCombo();
    private readonly ComboBox _ipDev = MakeCombo();

    /// <summary>
    /// Minimum order-to-execution time in minutes used by Narrowed; at 0, rows missing either
    /// timestamp can still pass.
    /// </summary>
    private readonly NumericUpDown _minutes = new()
    {
        DecimalPlaces = 0, Increment = 1, Minimum = 0, Maximum = 100000, Value = 60, BackColor = Color.White
    };
    /// <summary>
    /// Minimum absolute Deal value used by Narrowed.
    /// </summary>
    private readonly NumericUpDown _pl = new()
    {
        DecimalPlaces = 3, Increment = 0.001M, Minimum = 0, Maximum = 100000000, Value = 10.000M, BackColor = Color.White
    };

    private readonly Button _apply = new() { Text = "Apply" };
    private readonly Button _advClear = new() { Text = "Clear" };
    private readonly Label _advHead = SectionHead("Advance Filter");
    private readonly Label _visLabel = new() { Text = "Column Visibility :", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
    private readonly CheckBox _showIp = MakeCheck("IP Address");
    private readonly CheckBox _showDevice = MakeCheck("DeviceId");

    protected override string ReportTitle => "Manage Trades";
    protected override int FilterWidthDip => 214;
    protected override int LabelWidthDip => 84;
    protected override IconKind PrimaryExportIcon => IconKind.Html;
    protected override string PrimaryExportTip => "Export to HTML";

    /// <summary>
    /// Column order is relied on by index elsewhere: 2 (Type), 6 (Deal), 13 and 14 (IP/Device
    /// visibility) and the right-aligned 3, 4, 5, 6, 11, so inserting or reordering entries shifts
    /// all of them.
    /// </summary>
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs { get; } =
    [
        ("Username", 9, 90), ("Symbol", 12, 110), ("Type", 5, 52), ("Quantity", 7, 72),
        ("Price", 8, 76), ("Brk", 6, 56), ("Deal", 8, 76), ("Duration", 9, 90),
        ("Status", 8, 80), ("Order Time", 12, 150), ("Execution Time", 12, 150),
        ("Reference Price", 9, 110), ("Order Method", 8, 96), ("IP Address", 9, 110),
        ("DeviceId", 9, 100)
    ];

    private const string AllExchanges = "All Exchanges";
    private const string AllSymbols = "All Symbols";
    /// <summary>
    /// Periods of up to this many days are fetched one day per request; longer periods use one
    /// request.
    /// </summary>
    private const int MaxDayRequests = 10;

    public ManageTradesPage(ApiClient api, Session session) : base(api, session)
    {
        AddField("Live :", _live); AddField("From :", _from); AddField("To :", _to); AddField("Time :", _time);
        AddField("Username :", _user); AddField("Status :", _status); AddField("Order Type :", _orderType);
        AddField("BuySell Type :", _side); AddField("Exchange :", _exchange); AddField("Symbols :", _symbol);
        StatusGap = 292;
        // LayoutExtra receives a starting y, field x and field width and places the
        // advanced-filter block from there.
        ExtraLayout = LayoutExtra;

        FilterPanel.AutoScroll = true;
        foreach (var control in new Control[] { _advHead, _apply, _advClear, _visLabel, _showIp, _showDevice, _ipDev, _minutes, _pl })
            FilterPanel.Controls.Add(control);
        // These labels are not kept in fields; LayoutExtra finds them again by exact text through
        // FieldLabelAt, so the strings here and there must match.
        foreach (var extra in new[] { "IP / Dev :", "Duration (M) :", "P/L :" })
            FilterPanel.Controls.Add(FieldLabel(extra));
        Build();
        PaintButton(_apply, Color.FromArgb(0, 140, 60));
        PaintButton(_advClear, Color.FromArgb(48, 48, 52));
        _visLabel.Font = Ui(8.5f, FontStyle.Bold);

        // Narrows the already loaded rows without a request, and sets _advance so later loads,
        // including live ticks, stay narrowed.
        _apply.Click += (_, _) => { _advance = true; Show(Narrowed(_loaded)); };
        // Resets the advanced inputs to their starting values and shows the full loaded list
        // again.
        _advClear.Click += (_, _) =>
        {
            _ipDev.SelectedIndex = 0;
            _minutes.Value = 60;
            _pl.Value = 10;
            _advance = false;
            Show(_loaded);
            SetStatus("");
        };

        _time.CheckedChanged += (_, _) =>
        {
            // Besides the display format, _time.Checked decides in InRange whether rows are
            // compared by full timestamp or by date only.
            var format = _time.Checked ? "MM/dd/yyyy hh:mm tt" : "MM/dd/yyyy";
            _from.CustomFormat = format;
            _to.CustomFormat = format;
        };
        // The timer runs only while Live is on and the page is not in Preview.
        _live.CheckedChanged += (_, _) => _tick.Enabled = _live.Checked && !Preview;
        // Ticks that arrive during a load are skipped rather than queued.
        _tick.Tick += async (_, _) => { if (!Busy) await ViewAsync(); };
        _showIp.CheckedChanged += (_, _) => Grid.Columns[13].Visible = _showIp.Checked;
        _showDevice.CheckedChanged += (_, _) => Grid.Columns[14].Visible = _showDevice.Checked;

        Grid.Columns[13].Visible = false;
        Grid.Columns[14].Visible = false;
        // Right-aligns the numeric columns Quantity, Price, Brk, Deal and Reference Price.
        foreach (var right in new[] { 3, 4, 5, 6, 11 })
            Grid.Columns[right].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        // Starts with only the All Users entry; StartAsync fills the real list later.
        SetItems(_user, [_allUsers]);
        SetItems(_status, ["All", "Executed", "Pending", "Rejected", "Cancelled"]);
        SetItems(_orderType, ["All", "Market", "Limit", "SL"]);
        SetItems(_side, ["Both", "Buy", "Sell"]);
        SetItems(_exchange, new[] { AllExchanges }.Concat(RejectionData.KnownExchanges).ToList());
        SetItems(_symbol, [AllSymbols]);
        SetItems(_ipDev, ["Default", "IP Address", "Device"]);

        // Keeps From no later than To: moving one past the other drags the other along, and the
        // reverse handler then finds nothing to change, so they do not loop.
        _from.ValueChanged += (_, _) => { if (_to.Value < _from.Value) _to.Value = _from.Value; };
        _to.ValueChanged += (_, _) => { if (_from.Value > _to.Value) _from.Value = _to.Value; };
        Disposed += (_, _) => _tick.Dispose();
        SetRecords(0);
    }

    protected override void ExportPrimary()
    {
        var path = Ask("HTML file (*.html)|*.html", "html");
        // Nothing is written if the save dialog is cancelled.
        if (path is not null) Run(() => File.WriteAllText(path, ToHtml(), Encoding.UTF8), path);
    }

    /// <summary>
    /// Header and cell text are HTML-encoded; hidden columns are skipped in both header and rows so
    /// they stay aligned, and null cells become empty cells.
    /// </summary>
    private string ToHtml()
    {
        var html = new StringBuilder("<!DOCTYPE html><meta charset=\"utf-8\"><title>Manage Trades</title><table border=\"1\" cellspacing=\"0\" cellpadding=\"4\"><tr>");
        foreach (DataGridViewColumn column in Grid.Columns)
            if (column.Visible) html.Append("<th>").Append(WebUtility.HtmlEncode(column.HeaderText)).Append("</th>");
        html.Append("</tr>");
        foreach (DataGridViewRow row in Grid.Rows)
        {
            html.Append("<tr>");
            foreach (DataGridViewColumn column in Grid.Columns)
                if (column.Visible)
                    html.Append("<td>").Append(WebUtility.HtmlEncode(Convert.ToString(row.Cells[column.Index].Value) ?? "")).Append("</td>");
            html.Append("</tr>");
        }
        return html.Append("</table>").ToString();
    }

    private void LayoutExtra(int y, int fx, int fw)
    {
        _advHead.SetBounds(0, y, FilterPanel.Width, S(22));
        var next = y + S(30);
        Place(FieldLabelAt("IP / Dev :"), _ipDev, ref next, fx, fw);
        Place(FieldLabelAt("Duration (M) :"), _minutes, ref next, fx, fw);
        Place(FieldLabelAt("P/L :"), _pl, ref next, fx, fw);

        next += S(4);
        // Splits the field width into two equal buttons with a gap; for example, a width of 200
        // and a gap of 8 gives two 96-wide buttons at fx and fx + 104.
        var half = (fw - S(8)) / 2;
        _apply.SetBounds(fx, next, half, S(26));
        _advClear.SetBounds(fx + half + S(8), next, half, S(26));

        next += S(36);
        _visLabel.SetBounds(S(8), next, S(180), S(22));
        next += S(24);
        _showIp.SetBounds(S(16), next, S(110), S(22));
        _showDevice.SetBounds(S(130), next, S(100), S(22));
        // Sets the scroll extent to just below the checkboxes so the whole advanced block can be
        // scrolled into view.
        FilterPanel.AutoScrollMinSize = new Size(0, next + S(36));
    }

    private void Place(Label label, Control field, ref int y, int fx, int fw)
    {
        // Each call places one label and field row and moves y down for the next.
        label.SetBounds(S(2), y, S(LabelWidthDip), S(24));
        field.SetBounds(fx, y, fw, S(24));
        y += S(32);
    }

    /// <summary>
    /// Throws if no label with this exact text was added to FilterPanel.
    /// </summary>
    private Label FieldLabelAt(string text) => FilterPanel.Controls.OfType<Label>().First(l => l.Text == text);

    private static Label SectionHead(string text) => new()
    {
        Text = text, TextAlign = ContentAlignment.MiddleCenter, Font = Ui(8.5f, FontStyle.Bold),
        BackColor = Color.FromArgb(232, 232, 232)
    };

    private static Label FieldLabel(string text) => new()
    {
        Text = text, Font = Ui(8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent
    };

    private static void PaintButton(Button b, Color color)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = color;
        b.ForeColor = Color.White;
        b.Font = Ui(8.5f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    private static CheckBox MakeCheck(string text) => new()
        { Text = text, AutoSize = false, BackColor = Color.Transparent, Font = Ui(9f) };

    private static DateTimePicker MakeDate() => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "MM/dd/yyyy", Value = DateTime.Today, MaxDate = DateTime.Today.AddDays(1)
    };

    protected override async Task StartAsync()
    {
        // Users only exist over the network; the working screen simply starts
        // on "All Users" until this comes back, and keeps it if it never does.
        try
        {
            var users = await FetchUsersAsync();
            // The page may have been closed during the await; an empty user list keeps the lone
            // All Users entry.
            if (!IsDisposed && users.Count > 0)
                SetItems(_user, [_allUsers, .. users]);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), true);
        }
    }

    protected override async Task ViewAsync()
    {
        // Prevents a second load while one is running, whether from the button or the timer.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…");
        try
        {
            var rows = await LoadAsync();
            // If the page was disposed during the await, nothing is touched, and the finally block
            // also skips the controls.
            if (IsDisposed) return;
            // Keeps the full unnarrowed rows so Apply and Clear can re-filter without fetching.
            _loaded = rows;
            Show(_advance ? Narrowed(rows) : rows);
            RememberChoices(rows);
            SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // On a network error the grid is emptied rather than left showing stale rows; _loaded
            // keeps the previous result.
            Grid.Rows.Clear();
            SetRecords(0);
            SetStatus(ErrorText(ex), true);
        }
        finally
        {
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    private async Task<List<TradeRow>> LoadAsync()
    {
        // Preview returns no rows after a short delay and never calls the API.
        if (Preview)
        {
            await Task.Delay(80);
            return [];
        }
        var from = _from.Value;
        var to = _to.Value;
        var user = _user.SelectedItem as UserOption;
        // Index 0 is the "All" entry, so null here means no exchange or symbol filter.
        var exchange = _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;
        var symbol = _symbol.SelectedIndex > 0 ? (string)_symbol.SelectedItem! : null;

        var extra = "";
        // User Id 0 is All Users and adds no parameter.
        if (user is { Id: > 0 }) extra += $"&user_id={user.Id}";
        if (!string.IsNullOrEmpty(exchange)) extra += $"&exchange={Uri.EscapeDataString(exchange)}";
        if (!string.IsNullOrEmpty(symbol)) extra += $"&symbol={Uri.EscapeDataString(symbol)}";
        // "All" adds no parameter; the other statuses are sent lowercase.
        if (_status.SelectedItem is string status && status is "Executed" or "Pending" or "Rejected" or "Cancelled")
            extra += $"&status={status.ToLowerInvariant()}";

        // Read one day at a time while there are few enough to be quick, so a
        // week of orders is not one giant response. A longer period drops to
        // a single request over the whole period.
        var days = (to.Date - from.Date).Days + 1;
        // For example, 3 Jan to 5 Jan gives days = 3 and three dated requests, while 1 Jan to 11
        // Jan gives 11, which exceeds the limit and becomes one period request.
        var requests = new List<string>();
        if (days <= MaxDayRequests)
        {
            for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
                requests.Add($"api/trade/admin-list?limit=5000&date={day:yyyy-MM-dd}{extra}");
        }
        else
        {
            // The whole "from To to" text is escaped as a single period value.
            requests.Add($"api/trade/admin-list?limit=5000&period={Uri.EscapeDataString($"{from:yyyy-MM-dd} To {to:yyyy-MM-dd}")}{extra}");
        }

        var rows = new List<TradeRow>();
        foreach (var url in requests)
        {
            // Requests run one after another; each parsed document is disposed at the end of its
            // iteration, and a failure in any request abandons the whole load.
            using var chunk = await Api.GetJsonAsync(url);
            rows.AddRange(TradeData.Parse(chunk.RootElement).Rows);
        }

        // Order type and side are filtered here; order types are matched by
        // their prefix.
        var side = _side.SelectedItem as string ?? "Both";
        // Order types match by prefix, so "SL" accepts any order type beginning with SL.
        var kind = _orderType.SelectedItem as string ?? "All";
        // InRange re-checks the window, which matters when Time is on because the server gets only
        // dates. Rows with the same Id collapse to the first one seen. Rows are sorted newest
        // execution first, with rows lacking an execution time last, and ties go to the higher Id.
        return rows
            .Where(r => InRange(r, from, to))
            .Where(r => side == "Both" || r.Type.Equals(side, StringComparison.OrdinalIgnoreCase))
            .Where(r => kind == "All" || r.OrderType.StartsWith(kind, StringComparison.OrdinalIgnoreCase))
            .GroupBy(r => r.Id).Select(g => g.First())
            .OrderByDescending(r => r.Executed ?? DateTime.MinValue)
            .ThenByDescending(r => r.Id)
            .ToList();
    }

    private bool InRange(TradeRow r, DateTime from, DateTime to)
    {
        // Rows without an execution time are always kept.
        if (r.Executed is not { } when) return true;
        return _time.Checked ? when >= from && when <= to : when.Date >= from.Date && when.Date <= to.Date;
    }

    /// <summary>
    /// Rows must have the chosen IP or device, last at least the minimum duration and have a Deal
    /// whose absolute value reaches the minimum P/L; rows with no Deal are always dropped. For
    /// example, with a minimum of 60, a trade opened at 10:00:00 and executed at 10:59:59.95 gives
    /// 59.99917 + 0.001 = 60.00017, so it is kept.
    /// </summary>
    private List<TradeRow> Narrowed(List<TradeRow> rows)
    {
        var minPl = (double)_pl.Value;
        var minMinutes = (double)_minutes.Value;
        var which = _ipDev.SelectedItem as string ?? "Default";
        return rows.Where(r =>
        {
            if (which == "IP Address" && string.IsNullOrWhiteSpace(r.IpAddress)) return false;
            if (which == "Device" && string.IsNullOrWhiteSpace(r.DeviceId)) return false;
            if (r.Opened is { } opened && r.Executed is { } filled)
            {
                if ((filled - opened).TotalMinutes + 0.001 < minMinutes) return false;
            }
            else if (minMinutes > 0) return false;
            return r.Deal is { } deal && Math.Abs(deal) + 0.000001 >= minPl;
        }).ToList();
    }

    private void Show(IReadOnlyList<TradeRow> rows)
    {
        static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

        // Layout is suspended during the bulk add and resumed after, and Rows.Clear removes the
        // previous result first.
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var t in rows)
        {
            // Values are given in ColumnDefs order. Duration is shown only when a Deal exists, a
            // blank status shows as Executed, and Execution Time falls back to the execution stamp
            // when Filled is null.
            var index = Grid.Rows.Add(
                Dash(t.Username), Dash(t.Symbol), t.Type,
                t.Quantity.ToString("0.##", Draw.In), Draw.Money(t.Price, 2),
                Draw.Money(t.Brokerage, 2), t.Deal is { } d ? Draw.Money(d, 2) : "—",
                t.Deal is null ? "—" : TradeData.Duration(t.Opened, t.Executed),
                string.IsNullOrWhiteSpace(t.Status) ? "Executed" : t.Status,
                t.Executed?.ToString("MM/dd/yyyy hh:mm:ss tt", Draw.In) ?? "—",
                (t.Filled ?? t.Executed)?.ToString("MM/dd/yyyy hh:mm:ss tt", Draw.In) ?? "—",
                t.ReferencePrice > 0 ? Draw.Money(t.ReferencePrice, 2) : "—",
                Dash(t.Method), Dash(t.IpAddress), Dash(t.DeviceId));
            var record = Grid.Rows[index];
            // Only the exact text "BUY" gets Up; every other type, including lowercase buy, gets
            // Down.
            record.Cells[2].Style.ForeColor = t.Type == "BUY" ? Up : Down;
            record.Cells[2].Style.Font = Ui(9f, FontStyle.Bold);
            // A Deal of effectively zero keeps the default colour.
            if (t.Deal is { } deal && Math.Abs(deal) > 0.000001)
                record.Cells[6].Style.ForeColor = deal > 0 ? Up : Down;
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
        SetRecords(rows.Count);
    }

    private void RememberChoices(IEnumerable<TradeRow> data)
    {
        // The current symbol is passed on as keep so it is not lost when the items are replaced.
        var keep = _symbol.SelectedItem as string;
        // Merges symbols from this load with those already listed, so the list only grows. Empty
        // symbols are dropped, and duplicates that differ only in case collapse before the list is
        // sorted.
        var symbols = data.Select(r => r.BareSymbol)
            .Concat(_symbol.Items.Cast<string>().Where(s => s != AllSymbols))
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
        SetItems(_symbol, [AllSymbols, .. symbols], keep);
    }

    protected override void ClearFilters()
    {
        // The Toggle setter raises CheckedChanged even when the value does not change, so this
        // always re-runs the handlers, which stops the timer and resets the date format.
        _live.Checked = false;
        _time.Checked = false;
        _from.Value = DateTime.Today;
        _to.Value = DateTime.Today;
        // The lists keep their items; only the selection returns to the first entry, and empty
        // lists are skipped.
        foreach (var box in new[] { _user, _status, _orderType, _side, _exchange, _symbol })
            if (box.Items.Count > 0) box.SelectedIndex = 0;
        // The advanced inputs keep their values but stop applying until Apply is pressed again.
        _advance = false;
        _loaded.Clear();
        Grid.Rows.Clear();
        SetRecords(0);
        SetStatus("");
    }

    /// <summary>
    /// True while the advanced filter should be applied to each new load.
    /// </summary>
    private bool _advance;

    /// <summary>
    /// The last full load result, before advanced narrowing.
    /// </summary>
    private List<TradeRow> _loaded = new();

    private readonly UserOption _allUsers = new(0, "All Users");
    /// <summary>
    /// Fires every 8000 ms while enabled; it is disposed in the page's Disposed handler.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 8000 };

    /// <summary>Terminal-style on/off control for the Live switch.</summary>
    private sealed class Toggle : Control
    {
        private bool _on;

        public bool Checked
        {
            get => _on;
            // Repaints and raises CheckedChanged on every set, whether or not the value changed.
            set { _on = value; Invalidate(); CheckedChanged?.Invoke(this, EventArgs.Empty); }
        }

        public event EventHandler? CheckedChanged;

        public Toggle()
        {
            Height = S(24);
            Cursor = Cursors.Hand;
            BackColor = Color.FromArgb(221, 221, 221);
            // Each click flips the state through the setter, so handlers run exactly as for code
            // changes.
            Click += (_, _) => Checked = !Checked;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws a pill-shaped rail from two half-circle arcs, with a round knob at the left
            // end when off and the right end when on.
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            var width = S(34);
            var track = S(14);
            var thumb = S(18);
            var left = 2f;
            var top = (Height - track) / 2f;

            using var rail = new GraphicsPath();
            rail.AddArc(left, top, track, track, 90, 180);
            rail.AddArc(left + width - track, top, track, track, 270, 180);
            rail.CloseFigure();
            using var railBrush = new SolidBrush(_on ? Color.FromArgb(70, 108, 138) : Color.FromArgb(205, 208, 213));
            e.Graphics.FillPath(railBrush, rail);

            // If width is 34 and thumb is 18, the on position is 2 + 34 − 18 + 2 = 20, and off
            // sits 2 left of the rail start, so the knob overhangs the rail at either end.
            var knobLeft = _on ? left + width - thumb + S(2) : left - S(2);
            using var knob = new SolidBrush(_on ? Color.FromArgb(0, 52, 92) : Color.White);
            using var outline = new Pen(Color.FromArgb(190, 193, 198));
            e.Graphics.FillEllipse(knob, knobLeft, top + track / 2f - thumb / 2f, thumb, thumb);
            // Only the white off-state knob gets an outline.
            if (!_on) e.Graphics.DrawEllipse(outline, knobLeft, top + track / 2f - thumb / 2f, thumb, thumb);
        }
    }
}
