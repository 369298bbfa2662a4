/*
 * Shows one user's trades in a filterable grid, loading them from the admin trade list endpoint
 * or, in preview, from sample data. The constructor builds the filter row and seeds the combos
 * with the inspected user preselected. ViewAsync reads the filters and has LoadAsync fan out one
 * request per status and per day or period. It then dedupes, refilters and sorts the rows and
 * hands them to Fill. StatusLabel normalizes raw statuses for both filtering and display, and a
 * failed status partition is recorded in _partialError by LoadAsync and shown by ViewAsync
 * afterwards.
 */
using System.Net;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// Trades page for a specific user with the filter row From / To / User / Status / Exchange /
/// Symbols and a single View button. User defaults to the one being inspected.
/// Grid columns: Name | Symbol | Type | Quantity | Price | Brk | Deal | Duration | Status |
/// Order Time | Execution Time | IPAddress | DeviceId | Reference Price | Order Method.
/// Record count shown beneath the grid.
/// </summary>
public sealed class UserDetailsTradesPage : ReportPageBase
{
    protected override string ReportTitle => "Trades";

    /// <summary>
    /// Column headers in display order:
    /// Name · Symbol · Type · Quantity · Price · Brk · Deal · Duration · Status · Order Time ·
    /// Execution Time · IPAddress · DeviceId · Reference Price · Order Method.
    /// </summary>
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => new[]
    {
        ("Name", 8f, 84), ("Symbol", 12f, 120), ("Type", 5f, 52), ("Quantity", 6f, 70),
        ("Price", 7f, 76), ("Brk", 5f, 52), ("Deal", 7f, 76), ("Duration", 8f, 80),
        ("Status", 8f, 84), ("Order Time", 12f, 150), ("Execution Time", 12f, 150),
        ("IPAddress", 9f, 100), ("DeviceId", 8f, 90), ("Reference Price", 9f, 100),
        ("Order Method", 8f, 90)
    };

    private const string AllExchange = "All Exchange";
    private const string AllSymbols = "All Symbols";
    /// <summary>
    /// Ranges up to this many days are requested one day at a time; longer ranges switch to a
    /// single period request per status, so 12 days with "All" gives 5 requests instead of 60.
    /// </summary>
    private const int MaxDayRequests = 10;

    private readonly UserListRow _focus;

    private readonly DateTimePicker _from = MakeDate();
    private readonly DateTimePicker _to = MakeDate();
    private readonly ComboBox _user = MakeCombo(false);
    private readonly ComboBox _status = MakeCombo(false);
    private readonly ComboBox _exchange = MakeCombo(false);
    private readonly ComboBox _symbol = MakeCombo(false);
    /// <summary>
    /// Its Id 0 means no user filter: LoadAsync adds no user_id, and preview keeps every row.
    /// </summary>
    private readonly UserOption _allUsers = new(0, "All Users");
    /// <summary>
    /// Cleared at the start of each LoadAsync, so it reflects only the latest load.
    /// </summary>
    private string? _partialError;   // a status partition that failed on the last load

    public UserDetailsTradesPage(ApiClient api, Session session, UserListRow focus) : base(api, session)
    {
        _focus = focus;
        AddField("From :", _from);
        AddField("To :", _to);
        AddField("User :", _user);
        AddField("Status :", _status);
        AddField("Exchange :", _exchange);
        AddField("Symbols :", _symbol);
        Build();

        UserOption mine = new(focus.Id, focus.Username);
        SetItems(_user, new[] { _allUsers, mine });
        _user.SelectedItem = mine;
        SetItems(_status, new[] { "All", "Successful", "Pending", "Cancelled", "Modified" });
        SetItems(_exchange, new[] { AllExchange }.Concat(RejectionData.KnownExchanges).ToList());
        SetItems(_symbol, new[] { AllSymbols });

        // Indices of the Quantity, Price, Brk, Deal and Reference Price columns; they follow
        // ColumnDefs order and must move with it.
        foreach (int c in new[] { 3, 4, 5, 6, 13 })
        {
            Grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Grid.Columns[c].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        // The two handlers keep From no later than To by dragging the other picker along; the
        // value set here fires the other handler, which finds the range valid and stops.
        _from.ValueChanged += (_, _) => { if (_to.Value < _from.Value) _to.Value = _from.Value; };
        _to.ValueChanged += (_, _) => { if (_from.Value > _to.Value) _from.Value = _to.Value; };
        SetRecords(0);
    }

    /// <summary>
    /// MaxDate one day past today allows tomorrow to be picked; both pickers start on today.
    /// </summary>
    private static DateTimePicker MakeDate() => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", Value = DateTime.Today,
        MaxDate = DateTime.Today.AddDays(1)
    };

    protected override Task StartAsync() => ViewAsync();

    protected override async Task ViewAsync()
    {
        // Busy blocks a second View while a load is in flight, so two result sets can't interleave
        // in the grid.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…");
        try
        {
            DateTime from = _from.Value.Date, to = _to.Value.Date;
            long? userId = (_user.SelectedItem as UserOption)?.Id;
            // Index 0 is the All entry, which maps to null so no filter is sent.
            string? exchange = _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;
            string? symbol = _symbol.SelectedIndex > 0 ? (string)_symbol.SelectedItem! : null;
            string pick = _status.SelectedItem as string ?? "All";
            // For "All", LoadAsync queries the unfiltered list and each status separately, so raw
            // can hold the same trade several times. The GroupBy on Id below keeps the first copy,
            // and rows sort newest first by execution time, else open time, then by Id.
            List<TradeRow> raw = await LoadAsync(from, to, userId, exchange, symbol, pick);
            // The page may be closed during the await; touching the grid after disposal would
            // fail, so the method stops here.
            if (IsDisposed) return;

            // Defensive client-side date/status filter.
            List<TradeRow> rows = raw
                .Where(r => InRange(r, from, to))
                .Where(r => MatchesStatus(r, pick))
                .GroupBy(r => r.Id)
                .Select(g => g.First())
                .OrderByDescending(r => r.Executed ?? r.Opened ?? DateTime.MinValue)
                .ThenByDescending(r => r.Id)
                .ToList();
            Fill(rows);
            SetRecords(rows.Count);

            // Rebuilds the Symbols list from the loaded rows and passes the previous choice back;
            // when a symbol filter was active, the list holds only what that filtered load
            // returned.
            string? chosen = _symbol.SelectedItem as string;
            List<string> symbols = rows.Select(r => r.BareSymbol).Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
            SetItems(_symbol, new[] { AllSymbols }.Concat(symbols).ToList(), chosen);
            // A partial failure still shows the rows that did load, with the error flagged on the
            // status line.
            SetStatus(_partialError ?? "", _partialError != null);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // Reached when a single-status load fails, since LoadAsync only swallows errors when
            // several partitions are requested.
            Grid.Rows.Clear();
            SetRecords(0);
            SetStatus(ErrorText(ex), true);
        }
        finally
        {
            // The View button comes back only if the page still exists.
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    private async Task<List<TradeRow>> LoadAsync(DateTime from, DateTime to, long? userId,
                                                 string? exchange, string? symbol, string status)
    {
        // Preview ignores date, exchange, symbol and status here, but the date and status
        // filtering in ViewAsync still applies to its rows.
        if (Preview)
        {
            await Task.Delay(80);
            return TradeData.Sample().Rows.Where(r => userId is null or 0 || r.UserId == userId).ToList();
        }

        string filters = "";
        if (userId is long u && u > 0) filters += "&user_id=" + u;
        if (!string.IsNullOrEmpty(exchange)) filters += "&exchange=" + Uri.EscapeDataString(exchange);
        if (!string.IsNullOrEmpty(symbol)) filters += "&symbol=" + Uri.EscapeDataString(symbol);

        string[] kinds = ApiStatuses(status);
        var urls = new List<string>();
        // The count includes both ends: the 1st to the 3rd gives 3, so "All" builds 5 kinds × 3
        // days = 15 URLs.
        int dayCount = (to - from).Days + 1;
        foreach (string k in kinds)
        {
            // The empty kind adds no status parameter and fetches the unfiltered list.
            string st = k.Length == 0 ? "" : "&status=" + k;
            if (dayCount <= MaxDayRequests)
                for (DateTime d = from; d <= to; d = d.AddDays(1))
                    urls.Add($"api/trade/admin-list?limit=5000&date={d:yyyy-MM-dd}{st}{filters}");
            else
                urls.Add($"api/trade/admin-list?limit=5000&period={Uri.EscapeDataString($"{from:yyyy-MM-dd} To {to:yyyy-MM-dd}")}" + st + filters);
        }

        var rows = new List<TradeRow>();
        _partialError = null;
        // Requests run one after another; their rows are concatenated, and duplicates are left for
        // ViewAsync to remove.
        foreach (string url in urls)
        {
            try
            {
                using JsonDocument doc = await Api.GetJsonAsync(url);
                rows.AddRange(TradeData.Parse(doc.RootElement).Rows);
            }
            catch (Exception ex) when (kinds.Length > 1 && IsNetworkError(ex))
            {
                // one status partition failing shouldn't blank the others, but the status line says so
                _partialError = ErrorText(ex);
            }
        }
        // If several partitions fail, _partialError keeps only the last one's text.
        return rows;
    }

    /// <summary>Maps the Status combo to API status filters. "All" means every status type.</summary>
    private static string[] ApiStatuses(string status) => status switch
    {
        "Successful" => new[] { "executed" },
        "Pending" => new[] { "pending" },
        "Cancelled" => new[] { "cancelled" },
        "Modified" => new[] { "modified" },
        _ => new[] { "", "executed", "pending", "cancelled", "modified" }
    };

    /// <summary>Keep a row if its relevant date (execution for completed trades, else its
    /// open/filled time) falls within [from, to] (inclusive of both days).</summary>
    private static bool InRange(TradeRow r, DateTime from, DateTime to)
    {
        // Dates are tried in the order execution, fill, open; a row with none of them is kept
        // rather than dropped.
        DateTime? d = r.Executed ?? r.Filled ?? r.Opened;
        if (d is not { } dt) return true;
        return dt.Date >= from && dt.Date <= to;
    }

    /// <summary>Client-side filter matching the Status combo:
    /// All = every record, else only records whose outcome matches.</summary>
    private static bool MatchesStatus(TradeRow r, string pick)
        => pick is "" or "All" || StatusLabel(r.Status).Equals(pick, StringComparison.OrdinalIgnoreCase);

    /// <summary>Normalize a raw status to the label the Status dropdown uses:
    /// Successful (Executed/Success/unset), Pending, Modified, Cancelled.
    /// Unknown strings pass through unchanged.</summary>
    private static string StatusLabel(string status)
    {
        // A null or blank status counts as Successful, and matching ignores case and padding, so "
        // executed " also becomes Successful.
        string s = (status ?? "").Trim();
        if (s.Length == 0 || s.Equals("Executed", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Success", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Successful", StringComparison.OrdinalIgnoreCase)) return "Successful";
        if (s.Equals("Cancel", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Canceled", StringComparison.OrdinalIgnoreCase)) return "Cancelled";
        if (s.Equals("Modify", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Modified", StringComparison.OrdinalIgnoreCase)) return "Modified";
        if (s.Equals("Pending", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Pending Order", StringComparison.OrdinalIgnoreCase)) return "Pending";
        // An unmatched status is shown as is and equals none of the specific combo entries, so
        // such rows appear only under All.
        return s;
    }

    private void Fill(IReadOnlyList<TradeRow> rows)
    {
        // Blank or missing text shows as a dash.
        string Dash(string? t) => string.IsNullOrWhiteSpace(t) ? "—" : t!.Trim();
        // Layout is suspended while rows are replaced, so the grid doesn't relayout after every
        // added row.
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (TradeRow r in rows)
        {
            string order = r.Executed?.ToString("dd/MM/yyyy hh:mm:ss tt", Draw.In) ?? "—";
            // Execution Time prefers the fill time and falls back to the execution time.
            string exec = (r.Filled ?? r.Executed)?.ToString("dd/MM/yyyy hh:mm:ss tt", Draw.In) ?? "—";
            // Cell values follow ColumnDefs order; Deal and Duration both show a dash when the
            // trade has no Deal.
            int idx = Grid.Rows.Add(
                Dash(r.Username), Dash(r.Symbol), r.Type, r.Quantity.ToString("0.##", Draw.In),
                Draw.Money(r.Price), Draw.Money(r.Brokerage),
                r.Deal is { } d ? Draw.Money(d) : "—",
                r.Deal is not null ? TradeData.Duration(r.Opened, r.Executed) : "—",
                StatusLabel(r.Status), order, exec,
                Dash(r.IpAddress), Dash(r.DeviceId),
                r.ReferencePrice > 0 ? Draw.Money(r.ReferencePrice) : "—", Dash(r.Method));
            DataGridViewRow row = Grid.Rows[idx];

            // Type cell: BUY gets the up color, and any other type gets the down color.
            row.Cells[2].Style.ForeColor = r.Type == "BUY" ? Theme.Up : Theme.Down;
            row.Cells[2].Style.Font = Theme.Ui(9f, FontStyle.Bold);

            // A Deal within a millionth of zero keeps the default color.
            if (r.Deal is { } deal && Math.Abs(deal) > 0.000001)
                row.Cells[6].Style.ForeColor = deal > 0 ? Theme.Up : Theme.Down;

            string status = StatusLabel(r.Status);
            // The Status cell is coloured by its normalized label, and unknown labels use muted
            // text.
            row.Cells[8].Style.ForeColor = status switch
            {
                "Successful" => Theme.Up,
                "Pending" => Color.FromArgb(200, 120, 0),
                "Cancelled" => Theme.Down,
                "Modified" => Color.FromArgb(20, 90, 160),
                _ => Theme.TextMuted
            };
            row.Cells[8].Style.Font = Theme.Ui(8.5f, FontStyle.Bold);
        }
        // Clearing the selection means no row appears selected after a reload.
        Grid.ClearSelection();
        Grid.ResumeLayout();
    }

    protected override void ClearFilters()
    {
        _from.Value = DateTime.Today;
        _to.Value = DateTime.Today;
        // Index 1 is the inspected user added in the constructor, after the All Users entry.
        if (_user.Items.Count > 1) _user.SelectedIndex = 1;
        _status.SelectedIndex = 0;
        _exchange.SelectedIndex = 0;
        _symbol.SelectedIndex = 0;
        Grid.Rows.Clear();
        SetRecords(0);
        SetStatus("");
    }
}
