/*
 * Builds a report page for executed trades, filtered by date range, user, exchange and symbol.
 * StartAsync fills the user list and, in preview mode, runs a first view. ViewAsync reads the
 * filters and calls LoadAsync, which asks the admin trade list for executed trades, or returns
 * sample rows in preview. It then removes duplicates, sorts the rows, shows them through Fill and
 * widens the symbol and exchange lists through AddChoices. The IP and device columns stay hidden
 * until their checkboxes are ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// Executed trades with IP / Device columns hidden behind two visibility checkboxes.
/// Fetches day-by-day when the range is short enough.
public sealed class TradesPage : ReportPageBase
{
    private const string AllExchanges = "All Exchanges";
    private const string AllSymbols = "All Symbols";
    /// <summary>
    /// Inclusive day limit for per-day fetching: 1st to 10th is 10 days and makes 10 calls, while
    /// 1st to 11th makes one period call.
    /// </summary>
    private const int MaxDayRequests = 10;

    protected override string ReportTitle => "Trades";

    /// <summary>
    /// Order matters: the constructor and Fill address columns by index, with 3 for Type, 8 for
    /// Deal, 13 for IP Address and 14 for DeviceId, and Fill passes its cell values in this order.
    /// </summary>
    protected override (string, float, int)[] ColumnDefs =>
    [
        ("Execution Time", 12f, 160), ("Username", 8f, 84), ("Symbol", 13f, 120),
        ("Type", 4f, 48), ("Quantity", 6f, 76), ("Price", 8f, 80), ("Brk", 5f, 56),
        ("Others", 5f, 60), ("Deal", 8f, 80), ("Duration", 9f, 90), ("Order Time", 12f, 160),
        ("Reference Price", 9f, 110), ("Order Method", 8f, 90),
        ("IP Address", 9f, 100), ("DeviceId", 9f, 100)
    ];

    readonly DateTimePicker _from = MakeDate();
    readonly DateTimePicker _to = MakeDate();
    readonly ComboBox _user = MakeCombo();
    readonly ComboBox _exchange = MakeCombo();
    readonly ComboBox _symbol = MakeCombo();
    readonly UserOption _allUsers = new(0, "All Users");

    readonly Label _visLabel = new()
    {
        Text = "Column Visibility :", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
        BackColor = Color.Transparent
    };
    readonly CheckBox _showIp = MakeCheck("IP Address");
    readonly CheckBox _showDevice = MakeCheck("DeviceId");

    public TradesPage(ApiClient api, Session session) : base(api, session)
    {
        AddField("From :", _from);
        AddField("To :", _to);
        AddField("Username :", _user);
        AddField("Exchange :", _exchange);
        AddField("Symbols :", _symbol);
        StatusGap = 110;

        // Puts the visibility label at the given y, and both checkboxes 28 scaled units lower,
        // with the DeviceId box 112 units right of the IP box.
        ExtraLayout = (y, fx, fw) =>
        {
            _visLabel.SetBounds(S(4), y + S(4), S(140), S(22));
            _showIp.SetBounds(S(28), y + S(28), S(110), S(24));
            _showDevice.SetBounds(S(28) + S(112), y + S(28), S(100), S(24));
        };
        _visLabel.Font = Theme.Ui(8.5f, FontStyle.Bold);
        FilterPanel.Controls.AddRange([_visLabel, _showIp, _showDevice]);
        Build();

        // Each list starts with only its "All" entry; users arrive in StartAsync and symbols grow
        // through AddChoices.
        SetItems(_user, [_allUsers], null);
        SetItems(_exchange, new[] { AllExchanges }.Concat(RejectionData.KnownExchanges).ToList(), null);
        SetItems(_symbol, [AllSymbols], null);

        // Right-aligns the numeric columns: Quantity, Price, Brk, Others, Deal and Reference
        // Price.
        foreach (var i in new[] { 4, 5, 6, 7, 8, 11 })
        {
            Grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Grid.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        // Both columns start hidden; the handlers below tie each column's visibility to its
        // checkbox state.
        Grid.Columns[13].Visible = false;
        Grid.Columns[14].Visible = false;
        _showIp.CheckedChanged += (_, _) => Grid.Columns[13].Visible = _showIp.Checked;
        _showDevice.CheckedChanged += (_, _) => Grid.Columns[14].Visible = _showDevice.Checked;

        // Keeps from no later than to by moving the other picker; the follow-up ValueChanged then
        // finds the condition false, so it does not loop.
        _from.ValueChanged += (_, _) => { if (_to.Value < _from.Value) _to.Value = _from.Value; };
        _to.ValueChanged += (_, _) => { if (_from.Value > _to.Value) _from.Value = _to.Value; };
        SetRecords(0);
    }

    static CheckBox MakeCheck(string text) => new()
    {
        Text = text, AutoSize = false, BackColor = Color.Transparent, Font = Theme.Ui()
    };

    /// <summary>
    /// Latest selectable date is tomorrow; dates display day first.
    /// </summary>
    static DateTimePicker MakeDate() => new()
        { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", Value = DateTime.Today, MaxDate = DateTime.Today.AddDays(1) };

    protected override async Task StartAsync()
    {
        try
        {
            var users = await FetchUsersAsync();
            // The page may be closed while the fetch is awaited, so the list is only set if it
            // still exists.
            if (!IsDisposed) SetItems(_user, new[] { _allUsers }.Concat(users).ToList(), null);
            if (Preview) await ViewAsync();
        }
        catch (Exception ex) { SetStatus(ErrorText(ex), true); }
    }

    async Task<List<TradeRow>> LoadAsync(DateTime from, DateTime to, long? userId, string? exchange, string? symbol)
    {
        if (Preview)
        {
            await Task.Delay(100);
            return TradeData.Sample().Rows;
        }
        var query = "";
        // Null or 0, the id of "All Users", adds no user filter.
        if (userId is > 0) query += $"&user_id={userId}";
        if (!string.IsNullOrEmpty(exchange)) query += $"&exchange={Uri.EscapeDataString(exchange)}";
        if (!string.IsNullOrEmpty(symbol)) query += $"&symbol={Uri.EscapeDataString(symbol)}";
        var calls = new List<string>();
        // Inclusive day count, so a from equal to to counts as 1 day and makes one call.
        if ((to - from).Days + 1 <= MaxDayRequests)
            for (var d = from; d <= to; d = d.AddDays(1))
                calls.Add($"api/trade/admin-list?status=executed&limit=5000&date={d:yyyy-MM-dd}{query}");
        else
            calls.Add($"api/trade/admin-list?status=executed&limit=5000&period={Uri.EscapeDataString($"{from:yyyy-MM-dd} To {to:yyyy-MM-dd}")}{query}");

        // Rows from every call are appended in request order; ViewAsync later drops duplicate ids.
        var rows = new List<TradeRow>();
        foreach (var path in calls)
        {
            // Each JSON document is disposed as soon as its rows are parsed.
            using var doc = await Api.GetJsonAsync(path);
            rows.AddRange(TradeData.Parse(doc.RootElement).Rows);
        }
        return rows;
    }

    void AddChoices(IEnumerable<TradeRow> data)
    {
        // Symbols from the new rows are merged with those already listed, so the list only grows;
        // empty names are dropped and case-insensitive duplicates keep the first spelling seen.
        var current = _symbol.SelectedItem as string;
        var symbols = data.Select(r => r.BareSymbol)
            .Concat(_symbol.Items.Cast<string>().Where(s => s != AllSymbols))
            .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
        SetItems(_symbol, new[] { AllSymbols }.Concat(symbols).ToList(), current);

        // Exchanges are rebuilt from the new rows plus the known list, not from earlier entries;
        // the previous selection is passed back for restoring.
        var cur = _exchange.SelectedItem as string;
        var exchanges = data.Select(r => r.Exchange).Concat(RejectionData.KnownExchanges)
            .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
        SetItems(_exchange, new[] { AllExchanges }.Concat(exchanges).ToList(), cur);
    }

    protected override async Task ViewAsync()
    {
        // Busy stops a second click from starting an overlapping load.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…", false);
        try
        {
            var from = _from.Value.Date;
            var to = _to.Value.Date;
            var user = _user.SelectedItem as UserOption;
            // Index 0 is the "All" entry and maps to null, meaning no filter.
            var exchange = _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;
            var symbol = _symbol.SelectedIndex > 0 ? (string)_symbol.SelectedItem! : null;
            try
            {
                var data = await LoadAsync(from, to, user?.Id, exchange, symbol);
                if (IsDisposed) return;
                // Keep only trades whose execution day is in range.
                var rows = data
                    .Where(r => r.Executed == null || (r.Executed.Value.Date >= from && r.Executed.Value.Date <= to))
                    .GroupBy(r => r.Id).Select(g => g.First())
                    .OrderByDescending(r => r.Executed ?? DateTime.MinValue)
                    .ThenByDescending(r => r.Id).ToList();
                // Rows reach this point with no execution time or with one inside the range, one
                // row per id, newest first, ties broken by higher id, and rows without a time
                // last.
                Fill(rows);
                SetRecords(rows.Count);
                // Gets the unfiltered data, so symbols from out-of-range rows still become
                // choices.
                AddChoices(data);
                SetStatus("");
            }
            catch (Exception ex) when (IsNetworkError(ex))
            {
                Grid.Rows.Clear();
                SetRecords(0);
                SetStatus(ErrorText(ex), true);
            }
        }
        finally
        {
            // Skipped when the page was closed during the load.
            if (!IsDisposed) { Busy = false; ViewButton.Enabled = true; }
        }
    }

    void Fill(IReadOnlyList<TradeRow> rows)
    {
        // Blank or whitespace text is shown as a dash, and other text is trimmed.
        string Dash(string q) => string.IsNullOrWhiteSpace(q) ? "—" : q.Trim();
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            // The Order Time cell shows Executed; the Execution Time cell shows Filled, falling
            // back to Executed.
            var placed = r.Executed?.ToString("dd/MM/yyyy hh:mm:ss tt", Draw.In) ?? "—";
            var filled = (r.Filled ?? r.Executed)?.ToString("dd/MM/yyyy hh:mm:ss tt", Draw.In) ?? "—";
            // Others always shows zero money; Deal and Duration show a dash without a deal, and
            // Reference Price shows a dash unless it is positive.
            var idx = Grid.Rows.Add(
                filled, Dash(r.Username), Dash(r.Symbol), r.Type,
                r.Quantity.ToString("0.##", Draw.In), Draw.Money(r.Price), Draw.Money(r.Brokerage),
                Draw.Money(0), r.Deal is { } deal ? Draw.Money(deal) : "—",
                r.Deal is { } ? TradeData.Duration(r.Opened, r.Executed) : "—",
                placed, r.ReferencePrice > 0 ? Draw.Money(r.ReferencePrice) : "—",
                Dash(r.Method), Dash(r.IpAddress), Dash(r.DeviceId));
            var row = Grid.Rows[idx];
            // Only the exact text "BUY" gets the up colour; every other type gets down.
            row.Cells[3].Style.ForeColor = r.Type == "BUY" ? Theme.Up : Theme.Down;
            row.Cells[3].Style.Font = Theme.Ui(9f, FontStyle.Bold);
            // A deal within 1e-6 of zero keeps the default colour.
            if (r.Deal is { } d)
                if (Math.Abs(d) > 1e-6) row.Cells[8].Style.ForeColor = d > 0 ? Theme.Up : Theme.Down;
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
    }

    /// <summary>
    /// Resets both dates to today, selects each list's "All" entry when it has items, and empties
    /// the grid.
    /// </summary>
    protected override void ClearFilters()
    {
        _from.Value = DateTime.Today;
        _to.Value = DateTime.Today;
        foreach (var box in new[] { _user, _exchange, _symbol })
            if (box.Items.Count > 0) box.SelectedIndex = 0;
        Grid.Rows.Clear();
        SetRecords(0);
        SetStatus("");
    }
}
