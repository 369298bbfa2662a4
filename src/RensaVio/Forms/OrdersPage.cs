/*
 * Shows pending orders in a grid, filtered by user, exchange and symbol on the server and by order
 * date on the client. The constructor builds the filter fields and puts a working checkbox column
 * at the front. Its click and paint handlers share the _allChecked flag, which drives the header
 * glyph. StartAsync fills the user list, then loads with no user, exchange or symbol to seed the
 * symbol and exchange choices. ViewAsync reloads with the current picks, trims by date, refills
 * the grid and refreshes the choices, and the Busy flag stops views from overlapping.
 */
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// "Orders" — every order entered, with a working checkbox column
/// (checkbox column header toggles all, each cell works individually).
/// From/To default to today.
/// </summary>
public sealed class OrdersPage : ReportPageBase
{
    private const string AllExchanges = "All Exchanges";
    private const string AllSymbols = "All Symbols";

    protected override string ReportTitle => "Orders";

    protected override (string Header, float Fill, int MinDip)[] ColumnDefs =>
    [
        ("", 3, 30),
        ("Username", 9, 84),
        ("Symbol", 13, 120),
        ("Type", 5, 44),       // BUY green, SELL red
        ("Quantity", 6, 76),    // right-aligned, as Price
        ("Price", 8, 76),      // right-aligned
        ("Brk", 5, 50),
        ("Order Time", 11, 120),
        ("IPAddress", 9, 90),
        ("DeviceId", 9, 84),
        ("Reference Price", 9, 100),
        ("Order Method", 8, 84)
    ];

    private readonly DateTimePicker _from = MakeDate(), _to = MakeDate();
    private readonly ComboBox _user = MakeCombo(false), _exchange = MakeCombo(false), _symbol = MakeCombo(false);
    private readonly UserOption _allUsers = new(0, "All Users");
    /// <summary>
    /// State of the header checkbox only: header clicks toggle it and Fill resets it, but clicking
    /// a single row cell never changes it.
    /// </summary>
    private bool _allChecked;

    public OrdersPage(ApiClient api, Session session) : base(api, session)
    {
        AddField("From :", _from);
        AddField("To :", _to);
        AddField("Username :", _user);
        AddField("Exchange :", _exchange);
        AddField("Symbols :", _symbol);
        Build();

        SetItems(_user, new[] { _allUsers });
        SetItems(_exchange, new[] { AllExchanges }.Concat(RejectionData.KnownExchanges).ToList());
        SetItems(_symbol, new[] { AllSymbols });

        // Working check column.
        Grid.Columns.RemoveAt(0);
        // The first column is swapped for a checkbox column with the same weight and minimum
        // width, and made unsortable so a header click only toggles every row.
        Grid.Columns.Insert(0, new DataGridViewCheckBoxColumn
        {
            HeaderText = "",
            FillWeight = 3, MinimumWidth = S(30),
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        // Quantity, Price, Brk and Reference Price right-aligned.
        foreach (int c in new[] { 4, 5, 6, 10 })
            Grid.Columns[c].DefaultCellStyle.Alignment =
                Grid.Columns[c].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;

        // Row clicks toggle the cell by hand, and RowIndex -1 (the header) is excluded; any value
        // other than true, null included, becomes true.
        Grid.CellClick += (_, e) =>
        {
            if (e.ColumnIndex == 0 && e.RowIndex >= 0)
            {
                var cell = Grid.Rows[e.RowIndex].Cells[0];
                cell.Value = cell.Value is true ? false : true;
                Grid.InvalidateCell(cell);
            }
        };
        // Writes the new flag into every row, then invalidates the column and the header cell (row
        // -1) so the painted header glyph follows.
        Grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.ColumnIndex != 0) return;
            _allChecked = !_allChecked;
            foreach (DataGridViewRow r in Grid.Rows) r.Cells[0].Value = _allChecked;
            Grid.InvalidateColumn(0);
            Grid.InvalidateCell(0, -1);
        };
        // Paints only the header cell of column 0: background first, then a checkbox glyph centred
        // in the cell. A 13-pixel glyph in a 30-pixel-wide cell sits at X + 8. Handled stops the
        // default header painting drawing over it.
        Grid.CellPainting += (_, e) =>
        {
            if (e.ColumnIndex != 0 || e.RowIndex != -1) return;
            e.PaintBackground(e.CellBounds, true);
            var size = CheckBoxRenderer.GetGlyphSize(e.Graphics,
                System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            var loc = new Point(
                e.CellBounds.X + (e.CellBounds.Width - size.Width) / 2,
                e.CellBounds.Y + (e.CellBounds.Height - size.Height) / 2);
            CheckBoxRenderer.DrawCheckBox(e.Graphics, loc,
                _allChecked
                    ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
                    : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            e.Handled = true;
        };
        // From ≤ To.
        _from.ValueChanged += (_, _) => { if (_to.Value < _from.Value) _to.Value = _from.Value; };
        // Each picker drags the other along. When one handler sets the other picker, that picker's
        // handler fires, but its condition is already false, so the updates don't loop.
        _to.ValueChanged += (_, _) => { if (_from.Value > _to.Value) _from.Value = _to.Value; };
        SetRecords(0);
    }

    /// <summary>
    /// Both pickers start at today and can be moved no later than tomorrow.
    /// </summary>
    private static DateTimePicker MakeDate() => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy",
        Value = DateTime.Today, MaxDate = DateTime.Today.AddDays(1)
    };

    protected override async Task StartAsync()
    {
        try
        {
            // Usernames: every active user, not just those with orders.
            var users = await FetchUsersAsync();
            // The page may have closed during the await, so controls are touched only while it is
            // still alive.
            if (!IsDisposed)
                SetItems(_user, new[] { _allUsers }.Concat(users).ToList());
            // No dates needed: the initial fetch returns everything, which is what seeds
            // the symbol/exchange choices below. The first View then applies the date range.
            var data = await LoadAsync();
            if (IsDisposed) return;
            AddChoices(data);
            // With no server, an immediate view puts the sample rows on screen.
            if (Preview) await ViewAsync();   // shows the sample rows offline
        }
        catch (Exception ex) { SetStatus(ErrorText(ex), true); }
    }

    /// <summary>The order list — sample in preview; otherwise /trade/admin-list, the
    /// pending orders, optionally narrowed to a user and an exchange/symbol.</summary>
    private async Task<OrderData> LoadAsync(long? userId = null, string? exchange = null,
        string? symbol = null)
    {
        if (Preview)
        {
            await Task.Delay(100);
            return OrderData.Sample();
        }
        // Only pending orders, at most 5000 per request. A user id of 0, as the "All Users" entry
        // has, adds no user filter. Exchange and symbol are URL-escaped.
        var url = "api/trade/admin-list?status=pending&limit=5000";
        if (userId is > 0) url += "&user_id=" + userId;
        if (!string.IsNullOrEmpty(exchange)) url += "&exchange=" + Uri.EscapeDataString(exchange);
        if (!string.IsNullOrEmpty(symbol)) url += "&symbol=" + Uri.EscapeDataString(symbol);
        // The JSON document is disposed when the method returns, after Parse has built the result.
        using var doc = await Api.GetJsonAsync(url);
        return OrderData.Parse(doc.RootElement);
    }

    /// <summary>Refresh the Symbols/Exchange choices from the loaded rows, keeping each
    /// current pick when still valid.</summary>
    private void AddChoices(OrderData data)
    {
        var prevSym = _symbol.SelectedItem as string;
        // Merges the symbols in the loaded rows with those already listed, so a narrowed view
        // never removes earlier symbols. Duplicates differing only in case collapse to the first
        // one seen, rows before old items ("abc" and "ABC" give "abc"), and empty names are
        // dropped.
        var symbols = data.Rows.Select(r => r.BareSymbol)
            .Concat(_symbol.Items.Cast<string>().Where(s => s != AllSymbols))
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        SetItems(_symbol, new[] { AllSymbols }.Concat(symbols).ToList(), prevSym);

        var prevEx = _exchange.SelectedItem as string;
        // Unlike symbols, exchanges are rebuilt from the rows plus the known list only, so an
        // exchange seen solely in an earlier load can drop out.
        var exchanges = data.Rows.Select(r => r.Exchange)
            .Concat(RejectionData.KnownExchanges)
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        SetItems(_exchange, new[] { AllExchanges }.Concat(exchanges).ToList(), prevEx);
    }

    protected override async Task ViewAsync()
    {
        // Ignores a view request while one is already running.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…");
        try
        {
            var from = _from.Value.Date;
            var to = _to.Value.Date;
            var user = _user.SelectedItem as UserOption;
            // Index 0 is the "All" entry, so only a later index sends a filter.
            var exchange = _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;
            var symbol = _symbol.SelectedIndex > 0 ? (string)_symbol.SelectedItem! : null;

            var data = await LoadAsync(user?.Id, exchange, symbol);
            if (IsDisposed) return;
            // Rows with no order time are always kept. The range compares dates only and is
            // inclusive, so with From and To both today an order at 11:59 PM today stays.
            var rows = data.Rows
                .Where(r => !r.OrderTime.HasValue || (r.OrderTime.Value.Date >= from && r.OrderTime.Value.Date <= to))
                .ToList();
            Fill(rows);
            SetRecords(rows.Count);
            AddChoices(data);   // reflect the currently narrowed set, keep selections
            SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // Only network errors are handled here: the grid is emptied so stale rows aren't shown
            // beside the error. Other exceptions propagate after the finally block.
            Grid.Rows.Clear();
            SetRecords(0);
            SetStatus(ErrorText(ex), true);
        }
        finally
        {
            // Busy and the button are left alone once the page is disposed.
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    private void Fill(IReadOnlyList<OrderRow> rows)
    {
        static string Dash(string? p) => string.IsNullOrWhiteSpace(p) ? "—" : p!.Trim();
        // New rows all start unchecked, so the header flag is cleared and its cell repainted to
        // match.
        _allChecked = false;
        Grid.InvalidateCell(0, -1);
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            // Values follow the column order, with false for the checkbox. Quantity 3 prints "3"
            // and 12.5 prints "12.5". A reference price of zero or less shows a dash, and the time
            // uses a 12-hour clock.
            int i = Grid.Rows.Add(false, Dash(r.Username), Dash(r.Symbol),
                r.Type, r.Quantity.ToString("0.##", Draw.In),
                Draw.Money(r.Price, 2), Draw.Money(r.Brokerage, 2),
                r.OrderTime?.ToString("dd/MM/yyyy hh:mm tt", Draw.In) ?? "—",
                Dash(r.IpAddress), Dash(r.DeviceId),
                r.ReferencePrice > 0 ? Draw.Money(r.ReferencePrice, 2) : "—",
                Dash(r.Method));
            // Type — BUY green, SELL red.
            var t = Grid.Rows[i].Cells[3];
            // Only an exact "BUY" is green; any other type gets the down colour.
            t.Style.ForeColor = r.Type == "BUY" ? Theme.Up : Theme.Down;
            t.Style.Font = Theme.Ui(9, FontStyle.Bold);
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
    }

    protected override void ClearFilters()
    {
        // Setting both dates to today satisfies the From ≤ To handlers without either adjusting
        // the other.
        _from.Value = DateTime.Today;
        _to.Value = DateTime.Today;
        foreach (var c in (ComboBox[])[_user, _exchange, _symbol])
            if (c.Items.Count > 0) c.SelectedIndex = 0;
        Grid.Rows.Clear();
        SetRecords(0);
        SetStatus("");
    }
}
