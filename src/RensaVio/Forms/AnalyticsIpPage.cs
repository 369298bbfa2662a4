/*
 * Builds a report page that groups executed trades by the IP address they came from. ViewAsync
 * loads trades for the chosen user and date range through LoadTradesAsync. It then merges them
 * into one IpLine per trimmed IP, keeping the latest execution time and the distinct usernames,
 * and caches the result in _all. Searching filters that cache on the client and only reloads when
 * it is empty. Clicking a row's View cell lists that IP's usernames in a message box.
 */
using System.Globalization;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

public sealed class AnalyticsIpPage : ReportPageBase
{
    private readonly ComboBox _user;
    private readonly DateTimePicker _from;
    private readonly DateTimePicker _to;
    private readonly ComboBox _type;
    /// <summary>
    /// Free-text filter applied to the cached rows, not sent to the server.
    /// </summary>
    private readonly TextBox _search = new()
    {
        BorderStyle = BorderStyle.FixedSingle,
        BackColor   = Color.White,
    };
    private readonly Button _searchBtn = new() { Text = "Search" };
    private readonly Label  _searchLabel = new()
    {
        Text      = "Search :",
        TextAlign = ContentAlignment.MiddleRight,
        BackColor = Color.Transparent,
        Font      = Theme.Ui(8.5f, FontStyle.Bold),
    };

    /// <summary>
    /// Placeholder with Id 0, which LoadTradesAsync treats as no user filter.
    /// </summary>
    private readonly UserOption _select = new(0, "Select User");
    /// <summary>
    /// Unfiltered result of the last load; Filtered and SearchAsync read it, and ClearFilters
    /// empties it.
    /// </summary>
    private List<IpLine> _all = new();

    protected override string ReportTitle => "Analytics IP base";
    protected override int FilterWidthDip => 214;
    protected override int LabelWidthDip  => 84;

    /// <summary>
    /// Column 0 is the clickable View cell that OpenUsers checks for by index.
    /// </summary>
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs =>
    [
        ("View",           8,  64),
        ("Execution Time", 28, 170),
        ("IPAddress",      22, 140),
        ("Users Count",    14, 100),
    ];

    public AnalyticsIpPage(ApiClient api, Session session) : base(api, session)
    {
        _user  = MakeCombo();
        _from  = Date();
        _to    = Date();
        _type  = MakeCombo();

        AddField("Username :", _user);
        AddField("From :", _from);
        AddField("To :", _to);
        AddField("Report Type :", _type);
        StatusGap = 160;
        FilterPanel.Controls.Add(_searchLabel);
        FilterPanel.Controls.Add(_search);
        FilterPanel.Controls.Add(_searchBtn);
        StyleSearch(_searchBtn);
        _searchBtn.Click += async (_, _) => await SearchAsync();
        // Enter runs the search, and SuppressKeyPress keeps the key from reaching the text box.
        _search.KeyDown  += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await SearchAsync();
        };
        // Places the search label in the label column and the box and button in the field column
        // (fx, fw), below offset y.
        ExtraLayout = (y, fx, fw) =>
        {
            _searchLabel.SetBounds(S(2), y + S(18), S(LabelWidthDip), S(24));
            _search.SetBounds(fx, y + S(18), fw, S(24));
            _searchBtn.SetBounds(fx, y + S(54), S(78), S(26));
        };

        Build();
        SetItems(_user, new[] { _select });
        SetItems(_type, new[] { "IP Basis" });
        Grid.Columns[0].DefaultCellStyle.ForeColor = Color.FromArgb(0x00, 0x66, 0xCC);
        Grid.Columns[0].DefaultCellStyle.SelectionForeColor = Color.FromArgb(0x00, 0x46, 0xA0);
        Grid.CellClick += (_, e) => OpenUsers(e.RowIndex, e.ColumnIndex);
        Show([]);
    }

    protected override async Task StartAsync()
    {
        try
        {
            var users = await FetchUsersAsync();
            // The page may have been disposed during the await, so the combo is only filled while
            // it still exists.
            if (!IsDisposed)
                SetItems(_user, new[] { _select }.Concat(users), _select);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), error: true);
        }
    }

    protected override async Task ViewAsync()
    {
        // Busy stops the View button and search from starting overlapping loads.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…");
        try
        {
            if (Preview)
            {
                _all = [];
                Show(_all);
                SetStatus("");
                return;
            }

            var rows = await LoadTradesAsync();
            if (IsDisposed) return;
            _all = rows
                .GroupBy(r => r.IpAddress.Trim())
                .Select(g => new IpLine(
                    g.Max(r => r.Executed),
                    g.Key,
                    g.Select(r => r.Username)
                     .Where(n => n.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                     .ToList()))
                // Newest usage first, by when the IP was used.
                .OrderByDescending(r => r.When ?? DateTime.MinValue)
                .ToList();
            Show(Filtered(_all));
            // The status reflects the unfiltered count, so an empty search match shows no message.
            SetStatus(_all.Count == 0 ? "No trades in this filter." : "");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            _all = [];
            Show(_all);
            SetStatus(ErrorText(ex), error: true);
        }
        finally
        {
            // Controls are only touched if the page survived the await.
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    protected override void ClearFilters()
    {
        _from.Value = DateTime.Today;
        _to.Value = DateTime.Today;
        if (_user.Items.Count > 0) _user.SelectedIndex = 0;
        if (_type.Items.Count > 0) _type.SelectedIndex = 0;
        _search.Text = "";
        _all = [];
        Show(_all);
        SetStatus("");
    }

    private async Task SearchAsync()
    {
        // With nothing cached a search performs a full load, and ViewAsync applies the search text
        // itself.
        if (_all.Count == 0)
            await ViewAsync();
        else
            Show(Filtered(_all));
    }

    private List<IpLine> Filtered(List<IpLine> rows)
    {
        var q = _search.Text.Trim();
        // An empty query returns the same list instance, unfiltered.
        if (q.Length == 0) return rows;
        return rows.Where(r =>
            r.Ip.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            r.WhenText.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            r.Names.Any(n => n.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    private void Show(List<IpLine> rows)
    {
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            var i = Grid.Rows.Add("View",
                r.WhenText, r.Ip, r.Names.Count.ToString(CultureInfo.InvariantCulture));
            // The row's Tag carries its IpLine, which OpenUsers reads back.
            Grid.Rows[i].Tag = r;
            Grid.Rows[i].Cells[0].Style.ForeColor = Color.FromArgb(0x00, 0x66, 0xCC);
        }
        Grid.ClearSelection();
    }

    private void OpenUsers(int row, int col)
    {
        // Header clicks give row -1, and only the View column opens the list.
        if (row < 0 || col != 0) return;
        if (Grid.Rows[row].Tag is not IpLine line) return;
        // Trades with a blank IP group under an empty key, so the title falls back to "Users".
        var body = line.Names.Count == 0 ? "No username on this IP." : string.Join(Environment.NewLine, line.Names);
        MessageBox.Show(FindForm(), body, line.Ip.Length == 0 ? "Users" : line.Ip, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task<List<TradeRow>> LoadTradesAsync()
    {
        var from = _from.Value.Date;
        var to = _to.Value.Date;
        // A reversed range is swapped rather than rejected.
        if (to < from) { (from, to) = (to, from); }

        var uid = "";
        if (_user.SelectedItem is UserOption u && u.Id > 0)
            uid = "&user_id=" + u.Id.ToString(CultureInfo.InvariantCulture);

        var paths = new List<string>();
        // The day count is inclusive. From the 1st to the 10th gives 9 + 1 = 10, so ten per-day
        // requests are sent. An 11-day span sends one request whose period value is "from To to",
        // URL-escaped.
        if ((to - from).Days + 1 <= 10)
            for (var d = from; d <= to; d = d.AddDays(1))
                paths.Add($"api/trade/admin-list?status=executed&limit=5000&date={d:yyyy-MM-dd}{uid}");
        else
            paths.Add($"api/trade/admin-list?status=executed&limit=5000&period={Uri.EscapeDataString($"{from:yyyy-MM-dd} To {to:yyyy-MM-dd}")}" + uid);

        var rows = new List<TradeRow>();
        foreach (var p in paths)
        {
            using var doc = await Api.GetJsonAsync(p);
            rows.AddRange(TradeData.Parse(doc.RootElement).Rows);
        }
        // Rows are re-checked against the date window, while rows with no execution time are kept.
        // Requests can return the same trade more than once, so duplicates by Id keep the first
        // copy.
        return rows
            .Where(r => r.Executed == null || (r.Executed.Value.Date >= from && r.Executed.Value.Date <= to))
            .GroupBy(r => r.Id)
            .Select(g => g.First())
            .ToList();
    }

    private sealed record IpLine(DateTime? When, string Ip, List<string> Names)
    {
        /// <summary>
        /// The same text is shown in the grid and matched by Filtered, so searches match what the
        /// user sees. It is empty when When is null.
        /// </summary>
        public string WhenText => When?.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) ?? "";
    }

    private static void StyleSearch(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = Color.FromArgb(0x16, 0x9B, 0x34);
        b.ForeColor = Color.White;
        b.Font = Theme.Ui(8.5f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// Both pickers start at today and cannot be set past tomorrow.
    /// </summary>
    private static DateTimePicker Date() => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "M/d/yyyy",
        Value = DateTime.Today,
        MaxDate = DateTime.Today.AddDays(1),
    };
}
