/*
 * A report page on ReportPageBase that lists open positions per user, exchange and symbol and
 * shows their summed P/L in the footer. StartAsync fills the user list, the exchange list comes
 * from a fixed set, and the symbol list is rebuilt after each Apply from the symbols the server
 * returned. ViewAsync sends only the user and exchange filters to LoadAsync, which retries while
 * the server reports it is warming up, then filters by symbol on the client and totals the
 * remaining rows. In preview mode the grid is emptied without a request.
 */
using System.Globalization;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// % Open Position: the open-position exposure per user × exchange × symbol, with a Total P/L footer.
/// <para>
/// Source: GET /api/admin/reports/open-positions (JSON).
/// </para>
/// </summary>
public sealed class OpenPositionPctPage : ReportPageBase
{
    protected override string ReportTitle => "% Open Position";
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => OpenPctData.Columns;

    private const string AllExchanges = "All Exchanges";
    private const string AllSymbols = "All Symbols";

    private readonly Session _session;
    private readonly ComboBox _user = MakeCombo();
    private readonly ComboBox _exchange = MakeCombo();
    private readonly ComboBox _symbol = MakeCombo();
    /// <summary>
    /// Id 0 marks "no user filter": ViewAsync only passes an id when it is above zero.
    /// </summary>
    private readonly UserOption _allUsers = new(0, "All Users");

    public OpenPositionPctPage(ApiClient api, Session session) : base(api, session)
    {
        _session = session;
        AddField("Username :", _user);
        AddField("Exchange :", _exchange);
        AddField("Symbols :", _symbol);
        ViewButton.Text = "Apply";
        Build();
        SetItems(_user, new[] { _allUsers });
        // Index 0 of each combo is its "All" entry, which is why ViewAsync reads SelectedIndex 0
        // as no filter.
        SetItems(_exchange, new[] { AllExchanges }.Concat(RejectionData.KnownExchanges).ToList());
        SetItems(_symbol, new[] { AllSymbols });
        Align();
        // The page always shows "Total P/L", starting at zero.
        SetFooter("Total P/L : 0.00", 0d);
    }

    protected override async Task StartAsync()
    {
        try
        {
            var users = await FetchUsersAsync();
            // On failure the list keeps only All Users, which lets ViewAsync fill it later from
            // data.Users.
            SetItems(_user, new[] { _allUsers }.Concat(users));
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), error: true); }
    }

    protected override async Task ViewAsync()
    {
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…", false);
        var user = _user.SelectedItem as UserOption;
        string? exchange = _exchange.SelectedIndex > 0 ? (string?)_exchange.SelectedItem : null;
        string? symbol = _symbol.SelectedIndex > 0 ? (string?)_symbol.SelectedItem : null;
        try
        {
            if (Preview)
            {
                Show(new List<OpenPctRow>(), 0);
                SetStatus("", false);
                return;
            }
            var data = await LoadAsync(user is { Id: > 0 } ? user.Id : (long?)null, exchange);
            // Symbols come from the result so the dropdown always lists something real.
            var rows = data.Rows;
            // Symbols are de-duplicated case-insensitively, keeping the first spelling seen: rows
            // "gold", "GOLD", "Silver" give All Symbols, gold, Silver.
            var symbols = new[] { AllSymbols }.Concat(data.Rows.Select(r => r.Symbol).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s)).ToList();
            // The previous symbol is passed along so it can stay selected after the list is
            // rebuilt.
            SetItems(_symbol, symbols, symbol ?? AllSymbols);
            // The footer total covers only the filtered rows, not everything the server returned.
            if (symbol != null) rows = rows.Where(r => string.Equals(r.Symbol, symbol, StringComparison.OrdinalIgnoreCase)).ToList();
            Show(rows, rows.Sum(r => r.Pl));
            // Users are filled from the report only while the list holds just the All entry, i.e.
            // StartAsync failed or returned none.
            if (data.Users.Count > 0 && _user.Items.Count <= 1) SetItems(_user, new[] { _allUsers }.Concat(data.Users), user);
            SetStatus(rows.Count == 0 ? "No open position in this filter." : "", false);
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), error: true); }
        finally { Busy = false; ViewButton.Enabled = true; }
    }

    protected override void ClearFilters()
    {
        if (_user.Items.Count > 0) _user.SelectedIndex = 0;
        if (_exchange.Items.Count > 0) _exchange.SelectedIndex = 0;
        // Symbols come from results, so clearing leaves only the All entry until the next Apply.
        SetItems(_symbol, new[] { AllSymbols });
        Show(new List<OpenPctRow>(), 0);
        SetStatus("", false);
    }

    private async Task<OpenPctData> LoadAsync(long? userId, string? exchange)
    {
        // Ask the server for *all* symbols and filter by symbol client-side (the Symbol dropdown is built from the
        // returned set).
        string url = "api/admin/reports/open-positions?";
        // User 42 with exchange E gives "…open-positions?user_id=42&exchange=E"; with no filters
        // the trim leaves "…open-positions".
        if (userId is > 0) url += "user_id=" + userId.Value.ToString(CultureInfo.InvariantCulture) + "&";
        if (exchange != null) url += "exchange=" + Uri.EscapeDataString(exchange) + "&";
        url = url.TrimEnd('&', '?');
        OpenPctData data = new();
        // At most four requests with 1.5 s pauses, about 4.5 s of waiting; if the server is still
        // warming after the fourth, its last parse is returned.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            using var doc = await Api.GetJsonAsync(url);
            data = OpenPctData.Parse(doc.RootElement, _session.UserId);
            if (!data.Warming) break;
            await Task.Delay(1500);
        }
        return data;
    }

    private void Show(List<OpenPctRow> rows, double total)
    {
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            int i = Grid.Rows.Add(r.Cells());
            // Cell 12 is coloured by the row's Pl with a ±0.005 dead band, so 0.004, which prints
            // as 0.00, keeps the default colour.
            Grid.Rows[i].Cells[12].Style.ForeColor = r.Pl > 0.005 ? Theme.Up : r.Pl < -0.005 ? Theme.Down : Grid.DefaultCellStyle.ForeColor;
        }
        // Invariant culture keeps a dot as the decimal separator whatever the machine locale.
        SetFooter("Total P/L : " + total.ToString("0.00", CultureInfo.InvariantCulture), total);
    }

    private void Align()
    {
        Grid.Columns[0].DefaultCellStyle.ForeColor = Color.FromArgb(20, 90, 180);
        Grid.Columns[0].DefaultCellStyle.Font = Theme.Ui(9f, FontStyle.Bold);
        // Columns 2 and 3 keep the default alignment; every other column from 1 on is centred.
        for (int i = 1; i < Grid.Columns.Count; i++) if (i != 2 && i != 3) Grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
    }
}
