/*
 * Shows rejection logs in a filterable grid. The constructor lays out the date, user, exchange and
 * symbol filters, StartAsync fills the dropdowns and runs the first view, and ViewAsync queries
 * the rejection-logs endpoint and fills the grid. The user list comes from the users API plus any
 * user ids seen in rejection rows, and AddChoices merges each response's symbols and exchanges
 * into the dropdowns. An optional focused user preselects the Username filter on load and after
 * clearing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

public sealed class RejectionLogPage : ReportPageBase
{
    /// <summary>
    /// Optional caller-supplied user; only its Id is used to pick the matching Username entry.
    /// </summary>
    private readonly UserListRow? _focus;
    /// <summary>
    /// First option in every dropdown; comparing against it sends no filter for that field.
    /// </summary>
    private const string Pick = "Select";

    protected override string ReportTitle => "Rejection Log";

    /// <summary>
    /// Fill adds cells in this order, and the constructor and Fill address columns 1, 4, 5, 6 and 7
    /// by index, so reordering breaks alignment and styling.
    /// </summary>
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => new[]
    {
        ("Date", 12f, 124),
        ("Message", 24f, 150),
        ("Username", 12f, 84),
        ("Symbol", 12f, 108),
        ("Type", 5f, 44),
        ("Quantity", 7f, 58),
        ("Price", 8f, 66),
        ("Reference Price", 10f, 94),
        ("IPAddress", 9f, 74),
        ("DeviceId", 9f, 70),
        ("Trade By", 8f, 64),
    };

    public RejectionLogPage(ApiClient api, Session session) : this(api, session, null) { }

    readonly DateTimePicker _from = MakeDate();
    readonly DateTimePicker _to = MakeDate();
    readonly ComboBox _user = MakeCombo();
    readonly ComboBox _exchange = MakeCombo();
    readonly ComboBox _symbol = MakeCombo(true);
    /// <summary>
    /// Has id 0, which LoadAsync never sends because it only adds user_id when the id is above
    /// zero.
    /// </summary>
    readonly UserOption _allUsers = new(0, Pick);

    public RejectionLogPage(ApiClient api, Session session, UserListRow? focus) : base(api, session)
    {
        _focus = focus;

        AddField("From :", _from);
        AddField("To :", _to);
        AddField("Username :", _user);
        AddField("Exchange :", _exchange);
        AddField("Symbol :", _symbol);
        Build();

        // Quantity, Price and Reference Price are numbers — right-align them.
        Grid.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.Columns[6].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.Columns[7].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.Columns[5].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.Columns[6].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.Columns[7].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;

        // Keeps From no later than To: with To at 5/8, picking From 5/10 moves To to 5/10. Each
        // handler can fire the other, but the second finds its condition false and stops.
        _from.ValueChanged += (_, _) => { if (_to.Value < _from.Value) _to.Value = _from.Value; };
        _to.ValueChanged += (_, _) => { if (_from.Value > _to.Value) _from.Value = _to.Value; };
    }

    /// <summary>
    /// Both pickers start at today and allow dates up to one day ahead.
    /// </summary>
    static DateTimePicker MakeDate() => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "M/d/yyyy",
        Value = DateTime.Today, MaxDate = DateTime.Today.AddDays(1),
    };

    protected override async Task StartAsync()
    {
        // Placeholder lists are set before the first await so the dropdowns hold something while
        // requests run.
        SetItems(_user, new[] { _allUsers });
        SetItems(_exchange, new[] { Pick }.Concat(RejectionData.KnownExchanges).ToList());
        SetItems(_symbol, new[] { Pick });

        // Users come from the users API; if that request fails, the page still
        // loads the rejection data.
        var users = new List<UserOption>();
        try { users = await FetchUsersAsync(); } catch (Exception ex) { SetStatus(ErrorText(ex), true); }
        // The page can close during the await; returning here avoids touching disposed controls.
        if (IsDisposed) return;
        SetItems(_user, new[] { _allUsers }.Concat(users).ToList(), FocusUser());
        SelectFocus();

        RejectionData data;
        try
        {
            // Symbol and exchange choices are derived from all rejection data.
            data = await LoadAsync("All", null, null, null);
            if (IsDisposed) return;
            AddChoices(data);

            // Add selectable usernames from the rejection response for users the
            // users list did not include.
            var known = users.Select(u => u.Id).ToHashSet();
            // known.Add returns false for ids from the users list and for ids already seen, so
            // only the first row of each new id passes. Example: users {7}, row ids 7, 9, 9, 0
            // yield one option for 9.
            var fallback = data.Rows
                .Where(r => r.UserId > 0 && known.Add(r.UserId))
                .GroupBy(r => r.UserId)
                .Select(g => new UserOption(g.Key, g.First().Username))
                .ToList();
            if (fallback.Count > 0)
            {
                users.AddRange(fallback);
                // Only this path sorts users by label, ignoring case; otherwise API order is kept.
                SetItems(_user, new[] { _allUsers }.Concat(users.OrderBy(u => u.Label, StringComparer.OrdinalIgnoreCase)).ToList(), FocusUser());
                SelectFocus();
            }

            await ViewAsync();
        }
        catch (Exception ex) { SetStatus(ErrorText(ex), true); }
    }

    /// <summary>
    /// In Preview mode, returns sample data after a short delay instead of calling the API.
    /// Otherwise each value is URL-escaped, and the symbol goes out as the script parameter.
    /// </summary>
    async Task<RejectionData> LoadAsync(string period, long? userId, string? exchange, string? symbol)
    {
        if (Preview)
        {
            await Task.Delay(100);
            return RejectionData.Sample();
        }

        var query = $"api/admin/reports/rejection-logs?period={Uri.EscapeDataString(period)}";
        if (userId is > 0) query += $"&user_id={userId}";
        if (!string.IsNullOrEmpty(exchange)) query += $"&exchange={Uri.EscapeDataString(exchange)}";
        if (!string.IsNullOrEmpty(symbol)) query += $"&script={Uri.EscapeDataString(symbol)}";
        // The JSON document is disposed when this method returns, after Parse has read it.
        using var doc = await Api.GetJsonAsync(query);
        return RejectionData.Parse(doc.RootElement);
    }

    void AddChoices(RejectionData data)
    {
        // Falls back to the typed text when no item is selected.
        var currentSymbol = _symbol.SelectedItem as string ?? _symbol.Text;
        // Merges the response's symbols with the existing entries, upper-cased and without blanks
        // or the placeholder, so the list only grows. Example: Select, AAA plus rows "aaa ", "bbb"
        // gives Select, AAA, BBB.
        var symbols = data.Rows.Select(r => r.Symbol.Trim().ToUpperInvariant())
            .Concat(_symbol.Items.Cast<object>().Select(o => o.ToString()!.ToUpperInvariant()))
            .Where(s => s.Length > 0 && s != Pick.ToUpperInvariant()).Distinct()
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        SetItems(_symbol, new[] { Pick }.Concat(symbols).ToList(), currentSymbol);
        if (!string.IsNullOrWhiteSpace(currentSymbol) && _symbol.Items.Contains(currentSymbol))
            _symbol.SelectedItem = currentSymbol;

        // Keep the known exchanges even when the returned rows hold only some of them.
        var currentExchange = _exchange.SelectedItem as string;
        // Rebuilt from the current rows plus KnownExchanges only, so an exchange from an earlier
        // response that is not a known exchange drops out.
        var choices = data.Rows.Select(r => r.Exchange.Trim().ToUpperInvariant())
            .Concat(RejectionData.KnownExchanges).Where(s => s.Length > 0).Distinct()
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        SetItems(_exchange, new[] { Pick }.Concat(choices).ToList(), currentExchange);
    }

    protected override async Task ViewAsync()
    {
        // Ignores a new request while a load is running.
        if (Busy) return;
        Busy = true; ViewButton.Enabled = false;
        SetStatus("Loading…");
        try
        {
            var from = _from.Value.Date; var to = _to.Value.Date;
            var days = $"{from:yyyy-MM-dd} To {to:yyyy-MM-dd}";
            // When nothing is selected, matches the typed text against labels, ignoring case; no
            // match means no user_id is sent.
            var user = _user.SelectedItem as UserOption ?? _user.Items.Cast<UserOption>().FirstOrDefault(o => o.Label.Equals(_user.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            var exchange = _exchange.SelectedItem as string;
            var symbol = _symbol.Text.Trim();
            // An empty or placeholder exchange or symbol means no filter; the symbol is
            // upper-cased.
            var data = await LoadAsync(days, user?.Id, exchange == null || exchange == Pick ? null : exchange, symbol.Length == 0 || symbol.Equals(Pick, StringComparison.OrdinalIgnoreCase) ? null : symbol.ToUpperInvariant());
            if (IsDisposed) return;
            Fill(data.Rows); AddChoices(data);
            var range = from == to ? $"{from:dd/MM/yyyy}" : $"{from:dd/MM/yyyy} - {to:dd/MM/yyyy}";
            // At 300 or more rows, the status labels them as the newest 300. A single-day range
            // shows one date, otherwise both.
            SetStatus(data.Rows.Count >= 300 ? $"{data.Rows.Count} record(s) (newest 300)  ·  {range}" : $"{data.Rows.Count} record(s)  ·  {range}");
        }
        catch (Exception ex) when (IsNetworkError(ex)) { Grid.Rows.Clear(); SetStatus(ErrorText(ex), true); }
        finally { if (!IsDisposed) { Busy = false; ViewButton.Enabled = true; } }
    }

    void Fill(IReadOnlyList<RejectionRow> rows)
    {
        // A blank value shows as a dash.
        static string Dash(string? o) => string.IsNullOrWhiteSpace(o) ? "—" : o.Trim();

        // Layout is suspended while the rows are rebuilt one by one.
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            // A missing date shows a dash, and the reference price shows only when it is above
            // zero.
            var index = Grid.Rows.Add(r.Date?.ToString("dd/MM/yyyy hh:mm tt") ?? "—", r.Message, r.Username,
                r.Symbol, r.Type, r.Quantity.ToString("0.##", Draw.In), Draw.Money(r.Price, 2),
                r.ReferencePrice is > 0 ? Draw.Money(r.ReferencePrice.Value, 2) : "—",
                Dash(r.IpAddress), Dash(r.DeviceId), Dash(r.TradeBy));
            var row = Grid.Rows[index];
            // The tooltip repeats the full message text.
            row.Cells[1].ToolTipText = r.Message;
            // BUY in any case gets the Up colour; every other type gets Down.
            row.Cells[4].Style.ForeColor = r.Type.Equals("BUY", StringComparison.OrdinalIgnoreCase) ? Theme.Up : Theme.Down;
            row.Cells[4].Style.Font = Theme.Ui(9.0f, FontStyle.Bold);
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
    }

    protected override void ClearFilters()
    {
        // Date range back to today and every select back to its first option.
        _from.Value = DateTime.Today; _to.Value = DateTime.Today;
        if (_user.Items.Count > 0) _user.SelectedIndex = 0;
        if (_exchange.Items.Count > 0) _exchange.SelectedIndex = 0;
        // Set as text because the symbol box can hold typed values.
        _symbol.Text = Pick;
        // Username goes back to the focused user when there is one.
        if (_user.Items.Count > 0)
        {
            var self = FocusUser();
            // Matches by id only; if the focused user is not in the list, index 0 (the all-users
            // entry) is used.
            var i = self == null ? -1 : _user.Items.Cast<UserOption>().ToList().FindIndex(o => o.Id == self.Id);
            _user.SelectedIndex = i >= 0 ? i : 0;
        }
        Grid.Rows.Clear();
        SetStatus("");
    }

    /// <summary>
    /// Writes the symbol items to one file, and the selected user text, item count and user items
    /// to another.
    /// </summary>
    protected override void SelfTestExtras(string folder)
    {
        File.WriteAllLines(Path.Combine(folder, "rejection-symbols.txt"),
            _symbol.Items.Cast<object>().Select(o => o.ToString()!));
        File.WriteAllLines(Path.Combine(folder, "rejection-users.txt"),
            new[] { "selected: " + _user.Text, "count: " + _user.Items.Count }
                .Concat(_user.Items.Cast<object>().Select(o => o.ToString()!)));
    }

    UserOption? FocusUser()
    {
        // Returns null without a focus or with a non-positive id. Prefers Username over Name and
        // upper-cases it; callers match on the id.
        if (_focus == null || _focus.Id <= 0) return null;
        var name = _focus.Username.Length > 0 ? _focus.Username : _focus.Name;
        return new UserOption(_focus.Id, name.ToUpperInvariant());
    }

    /// <summary>
    /// Leaves the selection unchanged when no item has the focused id.
    /// </summary>
    void SelectFocus()
    {
        if (_focus == null) return;
        for (var i = 0; i < _user.Items.Count; i++)
            if (_user.Items[i] is UserOption option && option.Id == _focus.Id)
            {
                _user.SelectedIndex = i;
                break;
            }
    }
}
