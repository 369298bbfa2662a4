/*
 * Loads per-user profit and loss for a date range and shows it in a grid, with a separate one-row
 * grid beneath it for the totals. The constructor sets the range to the Monday of the current week
 * through today, and StartAsync then fills the user list. ViewAsync builds two queries from the
 * same filters: the P&L report and open positions. It sums margin per user from the open
 * positions, turns each report row into a Row and rebuilds the symbol list. Show then writes the
 * cells, colours gains and losses, and fills the totals row.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>Userwise P&amp;L Summary.</summary>
public sealed class UserwisePlPage : ReportPageBase
{
    protected override string ReportTitle => "Userwise P&L Summary";

    /// <summary>
    /// Column positions here are the indexes used elsewhere: 3 is Profit &amp; Loss, 6 Total, 7
    /// M2MPL and 8 NetPL, and everything from 3 on is numeric.
    /// </summary>
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => new[]
    {
        ("View",        6f, 52),
        ("Username",   12f, 110),
        ("Parent User",12f, 110),
        ("Profit & Loss", 10f, 100),
        ("Brk",         7f, 64),
        ("Others",      7f, 70),
        ("Total",       7f, 70),
        ("M2MPL",       8f, 76),
        ("NetPL",       8f, 72),
        ("Margin Used",10f, 100),
        ("Trades",      7f, 64),
    };

    private readonly DateTimePicker _from = Date();
    private readonly DateTimePicker _to = Date();
    private readonly ComboBox _user = MakeCombo(false);
    private readonly ComboBox _exchange = MakeCombo(false);
    private readonly ComboBox _symbol = MakeCombo(false);
    /// <summary>
    /// Second grid holding only the totals row, kept in step with Grid's columns by BuildFoot.
    /// </summary>
    private readonly DataGridView _foot = new();
    /// <summary>
    /// Id 0 marks "no user filter", so ViewAsync sends no user_id when this option is selected.
    /// </summary>
    private readonly UserOption _allUsers = new(0, "All");

    public UserwisePlPage(ApiClient api, Session session) : base(api, session)
    {
        // Days back to Monday, for example Sunday (0) gives 6, Monday (1) gives 0 and Wednesday
        // (3) gives 2.
        int off = ((int)DateTime.Today.DayOfWeek + 6) % 7;   // Monday
        _from.Value = DateTime.Today.AddDays(-off);
        AddField("From :", _from);
        AddField("To :", _to);
        AddField("Username :", _user);
        AddField("Exchange :", _exchange);
        AddField("Symbols :", _symbol);
        Build();

        SetItems(_user, new[] { _allUsers });
        SetItems(_exchange, new[] { "All", "OTHERS" }.Concat(RejectionData.KnownExchanges).ToArray());
        SetItems(_symbol, new[] { "All" });
        Grid.Columns[0].DefaultCellStyle.ForeColor = Color.FromArgb(20, 90, 180);
        Grid.Columns[0].DefaultCellStyle.Font = Theme.Ui(9f, FontStyle.Bold);
        // The first three columns hold text; from Profit & Loss onward they are right-aligned
        // numbers.
        for (int c = 3; c < Grid.Columns.Count; c++)
            Grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        BuildFoot();   // after the numeric columns are right-aligned, so the totals line up under them
        // Starts with an empty grid and a totals row of zeros.
        Show(new List<Row>());
        SetRecords(0);
    }

    protected override async Task StartAsync()
    {
        try
        {
            var users = await FetchUsersAsync();
            // The All option is kept first and selected, so a reloaded list resets to every user.
            SetItems(_user, new[] { _allUsers }.Concat(users), _allUsers);
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), error: true); }
    }

    protected override async Task ViewAsync()
    {
        // A second click while loading returns here; the finally block clears Busy and re-enables
        // the button.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…");
        try
        {
            // In Preview nothing is requested, and the grid is just emptied.
            if (Preview) { Show(new List<Row>()); SetRecords(0); SetStatus(""); return; }
            // Both dates go as one escaped value in year-month-day form, joined by " To ".
            string period = Uri.EscapeDataString(_from.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + " To " + _to.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            string url = "api/admin/reports/client-pl?period=" + period;
            // Per-client margin used for the Margin Used column.
            string openUrl = "api/admin/reports/open-positions?";
            var u = _user.SelectedItem as UserOption;
            if (u is not null && u.Id > 0) { url += "&user_id=" + u.Id; openUrl += "user_id=" + u.Id + "&"; }
            // Index 0 is "All" in both the exchange and symbol lists, so only a real choice adds a
            // filter.
            if (_exchange.SelectedIndex > 0)
            {
                string ex = Uri.EscapeDataString((string)_exchange.SelectedItem!);
                url += "&exchange=" + ex;
                openUrl += "exchange=" + ex + "&";
            }
            if (_symbol.SelectedIndex > 0)
            {
                string sc = Uri.EscapeDataString((string)_symbol.SelectedItem!);
                url += "&script=" + sc;
                openUrl += "script=" + sc + "&";
            }
            using var doc = await Api.GetJsonAsync(url);
            // Margin per client (keyed by id). Retry a few times while the response
            // is "warming" or carries no rows, rather than leaving Margin Used blank.
            var marginBy = new Dictionary<long, double>();
            // Up to three tries. A warming response waits 1.2 s and retries, and a rows array is
            // summed and ends the loop. Any other response also waits and retries. If no try
            // yields rows, margins stay 0, and a network error stops retrying without failing the
            // report.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using var openDoc = await Api.GetJsonAsync(openUrl.TrimEnd('&', '?'));
                    var openRoot = openDoc.RootElement;
                    if (openRoot.TryGetProperty("warming", out var w) && w.ValueKind == JsonValueKind.True)
                    { await Task.Delay(1200); continue; }
                    if (openRoot.TryGetProperty("rows", out var orows) && orows.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var o in orows.EnumerateArray())
                            if (o.TryGetProperty("user_id", out var oid) && oid.TryGetInt64(out var ouid))
                                marginBy[ouid] = marginBy.GetValueOrDefault(ouid) + Num(o, "margin_used");
                        break;
                    }
                    await Task.Delay(1200);
                }
                catch (Exception ex) when (IsNetworkError(ex)) { break; }
            }
            var lines = new List<Row>();
            var symSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var root = doc.RootElement;
            if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                foreach (var r in rows.EnumerateArray())
                {
                    // A missing or non-integer user_id becomes 0, which only matches an
                    // open-position entry that itself has user_id 0.
                    long userId = r.TryGetProperty("user_id", out var idProp) && idProp.TryGetInt64(out long id) ? id : 0;
                    double pl = Num(r, "pl");
                    double brk = Num(r, "brk");
                    if (r.TryGetProperty("symbols", out var syms) && syms.ValueKind == JsonValueKind.Array)
                        foreach (var s in syms.EnumerateArray()) symSet.Add(s.GetString() ?? "");
                    // Others is always 0 here, so Total is pl + brk; trades are truncated toward
                    // zero by the int cast.
                    lines.Add(new Row(
                        Txt(r, "username").ToUpperInvariant(),
                        Txt(r, "parent_user").ToUpperInvariant(),
                        pl, brk, 0d, pl + brk,
                        Num(r, "mtm_pl"), Num(r, "netpl"),
                        marginBy.GetValueOrDefault(userId), (int)Num(r, "trades")));
                }
            // Rebuild the Symbols filter, preserving the current selection.
            string? symPrev = _symbol.SelectedItem as string ?? "All";
            var symItems = new List<string> { "All" };
            // "All" stays first, and the distinct symbols follow in sorted order.
            symItems.AddRange(symSet.OrderBy(s => s));
            // A previously chosen symbol that no longer appears falls back to "All".
            SetItems(_symbol, symItems, symItems.Contains(symPrev) ? symPrev : "All");

            Show(lines); SetRecords(lines.Count);
            SetStatus(lines.Count == 0 ? "No users in this filter." : "");
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), error: true); }
        finally
        {
            Busy = false;
            ViewButton.Enabled = true;
        }
    }

    /// <summary>
    /// The symbols list returns to just "All", since it is only rebuilt from the last loaded
    /// result.
    /// </summary>
    protected override void ClearFilters()
    {
        int off = ((int)DateTime.Today.DayOfWeek + 6) % 7;
        _from.Value = DateTime.Today.AddDays(-off);
        _to.Value = DateTime.Today;
        if (_user.Items.Count > 0) _user.SelectedIndex = 0;
        if (_exchange.Items.Count > 0) _exchange.SelectedIndex = 0;
        SetItems(_symbol, new[] { "All" });
        Show(new List<Row>()); SetRecords(0); SetStatus("");
    }

    private void Show(List<Row> lines)
    {
        Grid.Rows.Clear();
        // Totals are summed over the same rows written to the grid, so the footer always matches
        // what is shown.
        double pl = 0, brk = 0, oth = 0, tot = 0, mtm = 0, net = 0, mar = 0;
        int trd = 0;
        foreach (var l in lines)
        {
            int idx = Grid.Rows.Add(l.Cells());
            // Only Profit & Loss, Total, M2MPL and NetPL are coloured; Brk, Others and Margin Used
            // keep the default colour.
            Paint(idx, 3, l.Pl); Paint(idx, 6, l.Total); Paint(idx, 7, l.Mtm); Paint(idx, 8, l.Net);
            pl += l.Pl; brk += l.Brk; oth += l.Others; tot += l.Total;
            mtm += l.Mtm; net += l.Net; mar += l.Margin; trd += l.Trades;
        }
        // The totals row is written only once the footer has one column per grid column, which
        // BuildFoot sets up.
        if (_foot.Columns.Count == Grid.Columns.Count)
        {
            _foot.Rows.Clear();
            _foot.Rows.Add("Total:", "", "", Z(pl), Z(brk), Z(oth), Z(tot),
                Z(mtm), Z(net), Z(mar), trd.ToString(CultureInfo.InvariantCulture));
        }
        Grid.ClearSelection();
    }

    private void Paint(int row, int col, double value)
    {
        // Values under 0.005 in magnitude keep the default colour, matching Z, which prints them
        // as "0".
        if (Math.Abs(value) >= 0.005)
            Grid.Rows[row].Cells[col].Style.ForeColor = value > 0 ? Theme.Up : Theme.Down;
    }

    private void BuildFoot()
    {
        _foot.Dock = DockStyle.Bottom;
        _foot.Height = S(28);
        _foot.ReadOnly = true;
        _foot.AllowUserToAddRows = false;
        _foot.RowHeadersVisible = false;
        _foot.ColumnHeadersVisible = false;
        _foot.ScrollBars = ScrollBars.None;
        _foot.BorderStyle = BorderStyle.None;
        _foot.BackgroundColor = Color.White;
        _foot.RowTemplate.Height = S(26);
        _foot.Font = Theme.Ui(9f, FontStyle.Bold);
        _foot.DefaultCellStyle.BackColor = Color.White;
        _foot.DefaultCellStyle.SelectionBackColor = Color.White;
        _foot.DefaultCellStyle.SelectionForeColor = Color.Black;
        // Each footer column copies its grid column's fill weight, minimum width and alignment, so
        // with Fill sizing both grids split the width the same way and totals sit under their
        // columns.
        foreach (DataGridViewColumn gc in Grid.Columns)
            _foot.Columns.Add(new DataGridViewTextBoxColumn
            {
                FillWeight = gc.FillWeight,
                MinimumWidth = gc.MinimumWidth,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = { Alignment = gc.DefaultCellStyle.Alignment }
            });
        _foot.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        Controls.Add(_foot);
        // Places the footer just after the grid in Controls, since the order of docked controls in
        // that collection decides how they are laid out.
        Controls.SetChildIndex(_foot, Controls.IndexOf(Grid) + 1);
    }

    /// <summary>
    /// Near-zero totals print as "0", for example -0.003 gives "0" and 12.5 gives "12.50".
    /// </summary>
    private static string Z(double v) => Math.Abs(v) < 0.005
        ? "0" : v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Both pickers start at today and allow at most one day ahead.
    /// </summary>
    private static DateTimePicker Date() => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "M/d/yyyy",
        Value = DateTime.Today, MaxDate = DateTime.Today.AddDays(1)
    };

    /// <summary>
    /// Strings are returned as is and numbers as their JSON text; a missing property, other kinds
    /// or a non-object give "".
    /// </summary>
    private static string Txt(JsonElement obj, string name) => obj.ValueKind == JsonValueKind.Object
        && obj.TryGetProperty(name, out var p)
            ? p.ValueKind switch
            {
                JsonValueKind.String => p.GetString() ?? "",
                JsonValueKind.Number => p.ToString(),
                _ => "",
            } : "";

    /// <summary>
    /// Accepts JSON numbers or numeric strings parsed in invariant culture, so "1234.5" gives
    /// 1234.5, while a missing property, "abc" or null gives 0.
    /// </summary>
    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var p)) return 0d;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d)) return d;
        return p.ValueKind == JsonValueKind.String
               && double.TryParse(p.GetString(), NumberStyles.Float,
                                  CultureInfo.InvariantCulture, out var s) ? s : 0d;
    }

    /// <summary>
    /// One grid line; Cells returns values in ColumnDefs order, with a literal "View" in the first
    /// column.
    /// </summary>
    private sealed record Row(string Username, string Parent, double Pl, double Brk,
                              double Others, double Total, double Mtm, double Net,
                              double Margin, int Trades)
    {
        public string[] Cells() => new[]
        {
            "View", Username, Parent, N(Pl), N(Brk), N(Others), N(Total),
            N(Mtm), N(Net), N(Margin), Trades.ToString(CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Row cells always show two decimals in invariant culture, unlike the footer, which prints
        /// near-zero values as "0".
        /// </summary>
        private static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
