/*
 * A WinForms panel that lets the user pick an exchange, an underlying script and an expiry, then
 * shows the option chain in a seven-column grid with calls on the left and puts on the right. When
 * the panel first becomes visible it loads underlyings for "ALL" markets. Changing the exchange
 * reloads the underlyings, and changing the script loads the chain once to fill the expiry list.
 * View loads the chain for the chosen expiry and fills the grid. The _syncing flag mutes the combo
 * handlers while the code repopulates or selects items itself. In preview mode (token "preview")
 * every load returns sample data after a short delay.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using RensaVio.Services;
using RensaVio.UI;
using Color = System.Drawing.Color;
using ContentAlignment = System.Drawing.ContentAlignment;
using FontStyle = System.Drawing.FontStyle;

namespace RensaVio.Forms;

public sealed class OptionChainPage : Panel
{
    private static readonly Color ViewGreen = Color.FromArgb(0, 128, 0);
    private static readonly Color AtmTint = Color.FromArgb(255, 244, 204);
    /// <summary>
    /// Each combo keeps its placeholder at index 0, so Market and Underlying treat index 0 (or -1)
    /// as no choice.
    /// </summary>
    private const string AnyExchange = "Any Exchange";
    private const string NoScript = "No Script";
    private const string NoExpiry = "No Expiry";

    private readonly ApiClient _api;
    private readonly bool _preview;
    private readonly ComboBox _exchange, _script, _expiry;
    private readonly Button _view;
    private readonly Label _status;
    private readonly Panel _bar;
    private readonly DataGridView _grid;
    /// <summary>
    /// _started makes StartAsync run only on the first visible change; _loading blocks overlapping
    /// View requests; _syncing is read by the combo handlers.
    /// </summary>
    private bool _started, _loading, _syncing;

    public OptionChainPage(ApiClient api, Session session)
    {
        _api = api;
        _preview = session.Token == "preview";
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = Theme.Ui(9f);

        _exchange = MakeCombo();
        _script = MakeCombo();
        _expiry = MakeCombo();
        _view = new Button { Text = "View" };
        _status = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                              ForeColor = Color.FromArgb(70, 70, 70) };
        _bar = new Panel { BackColor = Color.White };
        _grid = new DataGridView();

        BuildGrid();
        BuildBar();
        // The grid is added before the bar so WinForms docks the bar to the top first and the grid
        // fills the space that remains.
        Controls.Add(_grid);
        Controls.Add(_bar);

        SetList(_exchange, [AnyExchange]);
        SetList(_script, [NoScript]);
        SetList(_expiry, [NoExpiry]);

        // Without the _syncing check, SetList and the preview selection would fire these handlers
        // and start extra network loads.
        _exchange.SelectedIndexChanged += async (_, _) => { if (!_syncing) await ExchangeChangedAsync(); };
        _script.SelectedIndexChanged += async (_, _) => { if (!_syncing) await ScriptChangedAsync(); };
        // The click handler has no _syncing check; ViewAsync guards itself with _loading.
        _view.Click += async (_, _) => await ViewAsync();
        // Start once when first shown.
        VisibleChanged += async (_, _) => { if (Visible && !_started) { _started = true; await StartAsync(); } };
    }

    /// <summary>
    /// Forwards to Dpi.S and is applied to every pixel size in this class.
    /// </summary>
    private static int S(int v) => Dpi.S(v);

    /// <summary>
    /// DropDownList lets the user choose only listed items, so SelectedItem is always one of the
    /// objects SetList added.
    /// </summary>
    private static ComboBox MakeCombo() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.White,
        MaxDropDownItems = 16,
    };

    // ------------------------------------------------------------ construction
    private void BuildBar()
    {
        _bar.Dock = DockStyle.Top;
        _bar.Height = S(34);

        _view.FlatStyle = FlatStyle.Flat;
        _view.FlatAppearance.BorderSize = 0;
        _view.FlatAppearance.MouseOverBackColor = ControlPaint.Light(ViewGreen, 0.2f);
        _view.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(ViewGreen, 0.1f);
        _view.BackColor = ViewGreen;
        _view.ForeColor = Color.White;
        _view.Font = Theme.Ui(8.5f, FontStyle.Bold);
        _view.Cursor = Cursors.Hand;
        _view.UseVisualStyleBackColor = false;

        _status.Font = Theme.Ui(8.5f);
        foreach (var box in new[] { _exchange, _script, _expiry })
            box.Font = Theme.Ui(9f);

        _bar.Controls.AddRange(new Control[] { _exchange, _script, _expiry, _view, _status });
        _bar.Resize += (_, _) => LayoutBar();
        LayoutBar();
    }

    /// <summary>
    /// Lays controls out left to right at fixed widths. If S returns its input: exchange at x=4,
    /// script at 130, expiry at 336, View at 492, status at 588. The status width is the bar width
    /// minus 596, but never below 50.
    /// </summary>
    private void LayoutBar()
    {
        var y = S(5);
        var h = S(24);
        var gap = S(6);
        var x = S(4);
        _exchange.SetBounds(x, y, S(120), h); x += S(120) + gap;
        _script.SetBounds(x, y, S(200), h); x += S(200) + gap;
        _expiry.SetBounds(x, y, S(150), h); x += S(150) + gap;
        // The button sits one pixel higher and two pixels taller than the combos.
        _view.SetBounds(x, y - S(1), S(84), h + S(2)); x += S(84) + S(12);
        _status.SetBounds(x, y, Math.Max(S(50), _bar.Width - x - S(8)), h);
    }

    private void BuildGrid()
    {
        // DoubleBuffered is non-public, so it is set by reflection to cut repaint flicker; the
        // null-conditional call skips it if the property is not found.
        typeof(DataGridView).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance)
            ?.SetValue(_grid, true);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.BorderStyle = BorderStyle.None;
        _grid.BackgroundColor = Color.White;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = Color.FromArgb(238, 240, 243);
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = S(28);
        _grid.RowTemplate.Height = S(26);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Font = Theme.Ui(9f);

        var head = _grid.ColumnHeadersDefaultCellStyle;
        head.BackColor = Color.FromArgb(238, 243, 248);
        head.ForeColor = Color.FromArgb(25, 30, 40);
        head.Font = Theme.Ui(8.5f, FontStyle.Bold);
        head.SelectionBackColor = head.BackColor;
        head.SelectionForeColor = head.ForeColor;
        head.Alignment = DataGridViewContentAlignment.MiddleCenter;
        head.WrapMode = DataGridViewTriState.False;
        head.Padding = new Padding(S(4), 0, S(4), 0);

        var cell = _grid.DefaultCellStyle;
        cell.BackColor = Color.White;
        cell.ForeColor = Theme.TextDark;
        cell.SelectionBackColor = Color.FromArgb(214, 232, 252);
        cell.SelectionForeColor = Color.FromArgb(20, 24, 30);
        cell.Alignment = DataGridViewContentAlignment.MiddleCenter;
        cell.Padding = new Padding(S(4), 0, S(4), 0);

        // Seven columns with equal fill weight, mirrored around Strike at index 3; Fill adds
        // values in this same order.
        foreach (var name in new[] { "Call Volume", "Call Change%", "Call LTP", "Strike", "Put LTP", "Put Change%", "Put Volume" })
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = name,
                FillWeight = 10f,
                MinimumWidth = S(name == "Strike" ? 90 : 96),
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
        _grid.Columns[3].DefaultCellStyle.Font = Theme.Ui(9f, FontStyle.Bold);
    }

    // ------------------------------------------------------------ data flow
    private async Task StartAsync()
    {
        try
        {
            var data = await LoadScriptsAsync("ALL");
            if (IsDisposed) return;
            // FillExchanges removes "ALL" and duplicates from the known exchanges plus the markets
            // returned by the server.
            FillExchanges(RejectionData.KnownExchanges.Concat(data.Markets));
            FillScripts(data.Underlyings);
            // Preview selects NIFTY with the handler muted, then awaits the script change before
            // View, so the expiry list is filled before the chain is requested.
            if (_preview)
            {
                _syncing = true;
                _script.SelectedItem = "NIFTY";
                _syncing = false;
                await ScriptChangedAsync();
                await ViewAsync();
            }
        }
        catch (Exception ex)
        {
            // Unlike the other handlers, startup catches every exception type and shows it in the
            // status label.
            SetStatus(ErrorText(ex), error: true);
        }
    }

    private async Task<OptionChainData> LoadScriptsAsync(string market)
    {
        if (_preview)
        {
            await Task.Delay(100);
            return OptionChainData.Sample();
        }
        // The using declaration disposes the JsonDocument once Parse returns.
        using var doc = await _api.GetJsonAsync($"api/market/option-scripts?market={Uri.EscapeDataString(market)}");
        return OptionChainData.Parse(doc.RootElement);
    }

    private async Task<OptionChainData> LoadChainAsync(string underlying, string market, string expiry)
    {
        if (_preview)
        {
            await Task.Delay(150);
            return OptionChainData.Sample();
        }
        var path = $"api/market/option-chain?underlying={Uri.EscapeDataString(underlying)}&market={Uri.EscapeDataString(market)}";
        // An empty expiry leaves out the parameter; ScriptChangedAsync passes "" and takes its
        // expiry list and default from the reply.
        if (expiry.Length > 0) path += "&expiry=" + Uri.EscapeDataString(expiry);
        using var doc = await _api.GetJsonAsync(path);
        return OptionChainData.Parse(doc.RootElement);
    }

    private string Market => _exchange.SelectedIndex <= 0 ? "ALL" : (string)_exchange.SelectedItem!;
    private string? Underlying => _script.SelectedIndex <= 0 ? null : (string)_script.SelectedItem;
    /// <summary>
    /// The placeholder is a string, not an ExpiryOption, so choosing it gives "".
    /// </summary>
    private string ExpiryRaw => _expiry.SelectedItem is ExpiryOption o ? o.Raw : "";

    private void FillExchanges(IEnumerable<string> markets)
    {
        var unique = markets.Where(m => m != "ALL").Distinct().ToList();
        // A real exchange selection is passed to SetList as keep, which restores it if it is still
        // in the new list and otherwise falls back to the placeholder.
        var keep = _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;
        SetList(_exchange, new object[] { AnyExchange }.Concat(unique), keep);
    }

    private void FillScripts(IEnumerable<string> underlyings)
    {
        // Distinct is case-sensitive while the sort ignores case, so "nifty" and "NIFTY" would
        // both stay as neighbouring entries.
        var unique = underlyings.Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        SetList(_script, new object[] { NoScript }.Concat(unique));
        // A new script list makes the old expiries and rows meaningless, so both are reset.
        SetList(_expiry, [NoExpiry]);
        _grid.Rows.Clear();
    }

    private async Task ExchangeChangedAsync()
    {
        SetStatus("Loading…");
        try
        {
            var data = await LoadScriptsAsync(Market);
            if (IsDisposed) return;
            FillScripts(data.Underlyings);
            SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), error: true);
        }
    }

    private async Task ScriptChangedAsync()
    {
        _grid.Rows.Clear();
        var underlying = Underlying;
        if (underlying is null)
        {
            SetList(_expiry, [NoExpiry]);
            SetStatus("");
            return;
        }
        SetStatus("Loading…");
        try
        {
            var data = await LoadChainAsync(underlying, Market, "");
            // If the user picked another script while this load ran, the stale reply is dropped so
            // it does not overwrite the newer expiry list.
            if (IsDisposed || Underlying != underlying) return;
            FillExpiries(data);
            SetStatus(data.Expiries.Count == 0 ? "No option chain for this script." : "");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), error: true);
        }
    }

    private void FillExpiries(OptionChainData data)
    {
        var items = new List<object> { NoExpiry };
        items.AddRange(data.Expiries);
        SetList(_expiry, items);
        // Prefers the expiry whose Raw equals the server's SelectedExpiry, otherwise the first
        // one; with no expiries the placeholder stays selected.
        var match = data.Expiries.FirstOrDefault(e => e.Raw == data.SelectedExpiry) ?? data.Expiries.FirstOrDefault();
        if (match is not null)
        {
            _syncing = true;
            _expiry.SelectedItem = match;
            _syncing = false;
        }
    }

    private async Task ViewAsync()
    {
        // _loading and the disabled button together stop a second request until this one finishes.
        if (_loading) return;
        var underlying = Underlying;
        if (underlying is null)
        {
            SetStatus("Select a script first.", error: true);
            return;
        }
        _loading = true;
        _view.Enabled = false;
        SetStatus("Loading…");
        try
        {
            var data = await LoadChainAsync(underlying, Market, ExpiryRaw);
            if (IsDisposed) return;
            Fill(data);
            SetStatus(data.Rows.Count == 0
                ? "No option chain data for this selection."
                : $"{data.Rows.Count} strikes    Spot : {Draw.Money(data.Spot, 2)}");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            _grid.Rows.Clear();
            SetStatus(ErrorText(ex), error: true);
        }
        finally
        {
            // The finally block still runs after the early return on dispose, so it touches the
            // controls only while they exist.
            if (!IsDisposed)
            {
                _loading = false;
                _view.Enabled = true;
            }
        }
    }

    private void Fill(OptionChainData data)
    {
        var atm = data.AtmStrike();
        int? atmRow = null;
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var r in data.Rows)
        {
            var index = _grid.Rows.Add(CellVolume(r.Call), CellChange(r.Call), CellLtp(r.Call),
                r.Strike.ToString("0.##", Draw.In), CellLtp(r.Put), CellChange(r.Put), CellVolume(r.Put));
            var row = _grid.Rows[index];
            // Only the CE/PE change cells are coloured.
            foreach (var (cell, leg) in new[] { (1, r.Call), (5, r.Put) })
            {
                // Values within 0.0001 of zero count as unchanged and keep the default colour.
                if (leg is not null && Math.Abs(leg.ChangePercent) > 0.0001)
                {
                    row.Cells[cell].Style.ForeColor = leg.ChangePercent > 0 ? Theme.Up : Theme.Down;
                }
            }
            // The ATM strike is matched with a 0.0001 tolerance; if several rows match, the last
            // one is scrolled to.
            if (atm.HasValue && Math.Abs(r.Strike - atm.Value) < 0.0001)
            {
                row.DefaultCellStyle.BackColor = AtmTint;
                atmRow = index;
            }
        }
        _grid.ClearSelection();
        _grid.ResumeLayout();
        if (atmRow is { } ar)
        {
            // Centre the ATM row roughly mid-grid.
            _grid.FirstDisplayedScrollingRowIndex = Math.Max(0, ar - 6);
        }
    }

    /// <summary>
    /// A missing leg or a zero or negative value shows an em dash instead of a number.
    /// </summary>
    internal static string CellVolume(OptionLeg? l) => l is not null && l.Volume > 0 ? Draw.Money(l.Volume, 0) : "—";
    internal static string CellLtp(OptionLeg? l) => l is not null && l.Ltp > 0 ? Draw.Money(l.Ltp, 2) : "—";
    /// <summary>
    /// The format sections give 1.234 → "+1.23%", -0.5 → "-0.50%" and 0 → "0.00%"; only a missing
    /// leg gives a dash.
    /// </summary>
    internal static string CellChange(OptionLeg? l) => l is not null ? l.ChangePercent.ToString("+0.00;-0.00;0.00", Draw.In) + "%" : "—";

    // --------------------------------------------------------------- helpers
    private void SetList(ComboBox box, IEnumerable<object> items, object? keep = null)
    {
        // _syncing stays set for the whole refill so the SelectedIndex assignments below do not
        // start reloads.
        _syncing = true;
        box.BeginUpdate();
        box.Items.Clear();
        foreach (var item in items) box.Items.Add(item);
        box.EndUpdate();
        box.SelectedIndex = -1;
        // keep is found with Items.IndexOf, which uses equality, so a kept exchange string matches
        // a new equal string.
        var idx = keep is null ? -1 : box.Items.IndexOf(keep);
        // Selects the kept item if found, otherwise the first item (the placeholder), or nothing
        // if the list is empty.
        box.SelectedIndex = idx >= 0 ? idx : (box.Items.Count > 0 ? 0 : -1);
        if (box.SelectedItem is not null) box.Text = box.SelectedItem.ToString();
        _syncing = false;
    }

    private void SetStatus(string text, bool error = false)
    {
        _status.ForeColor = error ? Color.FromArgb(170, 30, 30) : Color.FromArgb(70, 70, 70);
        _status.Text = text;
    }

    /// <summary>
    /// ApiException messages are shown as they are; any other error becomes a generic message about
    /// reaching the server.
    /// </summary>
    private static string ErrorText(Exception ex) => ex is ApiException ? ex.Message : "Cannot reach the server.";

    /// <summary>
    /// These three types are treated as recoverable and shown in the status label; any other
    /// exception passes through the catch filters.
    /// </summary>
    private static bool IsNetworkError(Exception ex) =>
        ex is ApiException or HttpRequestException or TaskCanceledException;
}
