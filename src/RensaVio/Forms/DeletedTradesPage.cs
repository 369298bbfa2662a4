/*
 * Shows deleted trades in the base page's grid, filtered by a date range, user, order status,
 * exchange and symbol. The constructor registers the filter fields and seeds the pickers.
 * StartAsync then either goes straight to ViewAsync for a focused user or loads the user list and
 * an unfiltered batch whose rows fill the symbol, exchange and status choices. ViewAsync sends
 * period, user, exchange and symbol to LoadAsync, filters status locally and hands the rows to
 * Fill. In preview mode LoadAsync returns sample data instead of calling the API.
 */
using System.Data;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;
using ComboBox = System.Windows.Forms.ComboBox;

namespace RensaVio.Forms;

/// <summary>Deleted Trades – every removed trade, with who removed it and when.</summary>
public sealed class DeletedTradesPage : ReportPageBase
{
    /// <summary>
    /// These sentinels are always item 0 of their combos, and ViewAsync and ClearFilters treat
    /// index 0 as "no filter", so they must stay first.
    /// </summary>
    private const string AllStatus = "All", AllExchange = "All Exchange", AllSymbols = "All Symbols";
    private readonly UserListRow? _focus;

    protected override string ReportTitle => "Deleted Trades";
    protected override int LabelWidthDip => 84;

    /// <summary>
    /// The column order must match the argument order of Grid.Rows.Add in Fill and the cell indexes
    /// used there and in the constructor.
    /// </summary>
    protected override (string, float, int)[] ColumnDefs => new (string, float, int)[]
    {
        ("Username", 8f, 80), ("Symbol", 11f, 110), ("Type", 4f, 44), ("Quantity", 6f, 58),
        ("Order Price", 7f, 74), ("Brk", 5f, 48), ("Deal", 5f, 56), ("Order Status", 7f, 76),
        ("Order Time", 9f, 110), ("Execution Time", 9f, 110), ("IP Address", 7f, 84), ("Order Method", 7f, 84),
        ("DeletedBy", 7f, 76), ("DeletedOn", 10f, 130), ("TradeBy", 6f, 66),
    };

    private readonly DateTimePicker _from = MakeDate(), _to = MakeDate();
    private readonly ComboBox _user = MakeCombo(), _status = MakeCombo();
    private readonly ComboBox _exchange = MakeCombo(), _symbol = MakeCombo();
    private readonly UserOption _allUsers = new(0, "All Users");

    public DeletedTradesPage(ApiClient api, Session session, UserListRow? focus = null) : base(api, session)
    {
        _focus = focus;
        AddField("From :", _from);
        AddField("To :", _to);
        AddField("Username :", _user);
        AddField("Order Status :", _status);
        AddField("Exchange :", _exchange);
        AddField("Symbols :", _symbol);
        Build();

        if (focus is null)
        {
            SetItems(_user, new[] { _allUsers });           // the real list is fetched in StartAsync
        }
        else
        {
            var one = new UserOption(focus.Id, focus.Username);
            SetItems(_user, new[] { _allUsers, one });      // a user's page starts on that user
            // The focused user sits at index 1, which ClearFilters relies on when resetting.
            _user.SelectedItem = one;
        }
        SetItems(_status, new[] { AllStatus, "OPEN", "CLOSED", "PENDING", "REJECTED", "CANCELLED" });
        SetItems(_exchange, new[] { AllExchange }.Concat(RejectionData.KnownExchanges).ToList());
        SetItems(_symbol, new[] { AllSymbols });

        // Indexes 3 to 6 are Quantity, Order Price, Brk and Deal in ColumnDefs.
        foreach (var col in new[] { 3, 4, 5, 6 })           // the number columns read to the right
        {
            Grid.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Grid.Columns[col].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        // The two handlers keep From no later than To by pulling the other picker along. The inner
        // assignment raises the other handler, but its condition is then false, so it stops there.
        _from.ValueChanged += (_, _) => { if (_to.Value < _from.Value) _to.Value = _from.Value; };
        _to.ValueChanged += (_, _) => { if (_from.Value > _to.Value) _from.Value = _to.Value; };
        SetRecords(0);
    }

    private static DateTimePicker MakeDate() => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy",
        Value = DateTime.Today, MaxDate = DateTime.Today.AddDays(1),
    };

    protected override async Task StartAsync()
    {
        if (_focus is not null)
        {
            await ViewAsync();      // a specific user's page starts on their trades, not an empty form
            return;
        }
        // The IsDisposed check after the await skips touching controls of a page closed
        // mid-request. A failed user fetch returns early, so the choice load below is skipped.
        try { var users = await FetchUsersAsync(); if (IsDisposed) return; SetItems(_user, new[] { _allUsers }.Concat(users).ToList()); }
        catch (Exception e) { SetStatus(ErrorText(e), error: true); return; }
        try
        {
            // The "All" period with no other filters is used only to collect choices for the
            // pickers.
            var data = await LoadAsync(AllStatus, null, null, null);
            if (!IsDisposed) AddChoices(data);
            if (Preview) await ViewAsync();
        }
        catch (Exception e) { SetStatus(ErrorText(e), error: true); }
    }

    /// Fetches one set of deleted trades; user, exchange and symbol are filtered by the server.
    private async Task<DeletedTradeData> LoadAsync(string period, long? userId, string? exchange, string? symbol)
    {
        if (Preview)
        {
            await Task.Delay(100);          // keep the preview asynchronous like a network call
            return DeletedTradeData.Sample();
        }
        // The limit of 2000 here is the same number ViewAsync checks to warn that results were cut
        // off.
        var path = "api/trade/deleted-history?limit=2000&period=" + Uri.EscapeDataString(period);
        // The "All Users" option has id 0, so it sends no user_id, just like null.
        if (userId is > 0) path += "&user_id=" + userId;              // optional – without it every trader comes back
        if (!string.IsNullOrEmpty(exchange)) path += "&exchange=" + Uri.EscapeDataString(exchange);
        if (!string.IsNullOrEmpty(symbol)) path += "&symbol=" + Uri.EscapeDataString(symbol);
        using var doc = await Api.GetJsonAsync(path);
        return DeletedTradeData.Parse(doc.RootElement);
    }

    /// Fills the symbol, exchange and status pickers from what was deleted, keeping the current choice.
    private void AddChoices(DeletedTradeData data)
    {
        var symbol = _symbol.SelectedItem as string;
        // New symbols are merged with those already listed, so earlier choices are not lost.
        // Trimming, upper-casing and case-insensitive Distinct collapse "infy " and "INFY" into
        // one entry.
        var symbols = data.Rows.Select(r => r.Symbol.Trim().ToUpperInvariant())
            .Concat(_symbol.Items.Cast<string>().Where(s => s != AllSymbols))
            .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
        SetItems(_symbol, new[] { AllSymbols }.Concat(symbols).ToList(), symbol);

        var exchange = _exchange.SelectedItem as string;
        // Exchanges are rebuilt from the rows plus the fixed known list rather than the current
        // items.
        var exchanges = data.Rows.Select(r => r.Exchange.Trim().ToUpperInvariant())
            .Concat(RejectionData.KnownExchanges).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
        SetItems(_exchange, new[] { AllExchange }.Concat(exchanges).ToList(), exchange);

        var status = _status.SelectedItem as string;
        // Unlike symbols and exchanges, statuses are not sorted: row values come first, then the
        // existing items, with ordinal Distinct after upper-casing.
        var statuses = data.Rows.Select(r => r.Status.Trim().ToUpperInvariant())
            .Concat(_status.Items.Cast<string>().Where(s => s != AllStatus)).Where(s => s.Length > 0).Distinct();
        SetItems(_status, new[] { AllStatus }.Concat(statuses).ToList(), status);
    }

    protected override async Task ViewAsync()
    {
        // Busy stops a second click or StartAsync call from overlapping a load in progress.
        if (Busy) return;
        Busy = true; ViewButton.Enabled = false; SetStatus("Loading…");
        try
        {
            var from = _from.Value.Date; var to = _to.Value.Date;
            // Invariant culture keeps the month abbreviations the same whatever the machine's
            // locale, giving "dd MMM yyyy To dd MMM yyyy".
            var period = from.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) + " To " + to.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
            // "All Users" is itself a UserOption with Id 0, so user is normally non-null and
            // LoadAsync drops the id.
            var user = _user.SelectedItem as UserOption;                      // null = every user
            var exchange = _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;
            var symbol = _symbol.SelectedIndex > 0 ? (string)_symbol.SelectedItem! : null;
            var status = _status.SelectedIndex > 0 ? (string)_status.SelectedItem! : null;

            // the order status is filtered here rather than by the server
            var data = await LoadAsync(period, user?.Id, exchange, symbol);
            if (IsDisposed) return;
            // Status is filtered after the server's limit, so fewer than 2000 rows can show even
            // when the limit was hit. That is why the message below checks the unfiltered count.
            var rows = status is null ? data.Rows : data.Rows.Where(r => r.Status.Equals(status, StringComparison.OrdinalIgnoreCase)).ToList();
            Fill(rows);
            SetRecords(rows.Count);
            SetStatus(data.Rows.Count >= 2000 ? "Showing the newest 2000 trades." : "");
        }
        catch (Exception e) when (IsNetworkError(e)) { Grid.Rows.Clear(); SetRecords(0); SetStatus(ErrorText(e), error: true); }
        finally { if (!IsDisposed) { Busy = false; ViewButton.Enabled = true; } }
    }

    private void Fill(IReadOnlyList<DeletedTradeRow> rows)
    {
        // Blank or whitespace values show as a dash so empty cells are visible.
        static string Dash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();

        // Suspending layout while adding rows stops the grid from re-laying itself out after each
        // row.
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            var i = Grid.Rows.Add(
                Dash(r.Username), Dash(r.Symbol), r.Type,
                r.Quantity.ToString("0.##", Draw.In), Draw.Money(r.Price, 2), Draw.Money(r.Brokerage, 2),
                r.Deal is { } deal ? Draw.Money(deal, 2) : "—",
                Dash(r.Status).ToUpperInvariant(), Dash(r.OrderTime), Dash(r.ExecutionTime),
                "—", "—",          // the deleted-trades feed doesn't record where a trade was placed from
                Dash(r.DeletedBy), Dash(r.DeletedOn), "—");
            // Cell 2 is Type. Only "BUY" in any case gets the up colour, and every other value,
            // including empty, gets the down colour.
            var type = Grid.Rows[i].Cells[2];
            type.Style.ForeColor = r.Type.Equals("BUY", StringComparison.OrdinalIgnoreCase) ? Theme.Up : Theme.Down;
            type.Style.Font = Theme.Ui(9, FontStyle.Bold);
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
    }

    protected override void ClearFilters()
    {
        _from.Value = DateTime.Today; _to.Value = DateTime.Today;
        // A focused page resets to its user at index 1, and any other page resets to "All Users"
        // at index 0. StartAsync never refills the list for a focused page, so index 1 stays that
        // user.
        if (_user.Items.Count > 0) _user.SelectedIndex = _focus is null || _user.Items.Count < 2 ? 0 : 1;
        foreach (var combo in new[] { _status, _exchange, _symbol })
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        // Clearing empties the grid without reloading, so the user must press View again.
        Grid.Rows.Clear(); SetRecords(0); SetStatus("");
    }
}
