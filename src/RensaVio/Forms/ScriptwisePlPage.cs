/*
 * Loads per-script P&L rows from the scriptwise report endpoint for a From–To period, with
 * optional account, exchange and script filters, and shows them in the grid with a separate bold
 * totals strip below. The constructor adds the filter fields, calls the base Build, then
 * BuildFoot, which copies the grid's columns and so must run after Build. StartAsync fills the
 * account list. Each ViewAsync call rebuilds the Symbols list from the rows it returned and keeps
 * the earlier choice if that script is still listed. The Txt and Num helpers read missing or
 * mistyped JSON properties as "" or 0 rather than throwing.
 */
using System.Globalization;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>Scriptwise P&amp;L Summary — per-script P&amp;L for a period, shown in a data grid with a totals footer.
/// Backed by <c>GET /api/admin/reports/scriptwise-pl</c>. Filters are account / exchange / symbol;
/// "Clear Filters" resets them to All.</summary>
public sealed class ScriptwisePlPage : ReportPageBase
{
    protected override string ReportTitle => "Scriptwise P&L Summary";

    /// <summary>
    /// Tuples give header, fill weight and minimum width. Show, Paint and the footer row use
    /// positions 1, 4, 5 and 6 and eight values in total, so these columns must stay in this order.
    /// </summary>
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs =>
    [
        ("Description", 16, 140), ("Profit & Loss", 10, 100), ("Brk", 8, 70),
        ("Others", 8, 70), ("Total", 8, 70), ("M2MPL", 8, 80), ("NetPL", 8, 80), ("Trades", 7, 64),
    ];

    private readonly DateTimePicker _from = Date();
    private readonly DateTimePicker _to = Date();
    private readonly ComboBox _user = MakeCombo(editable: false);
    private readonly ComboBox _exchange = MakeCombo(editable: false);
    private readonly ComboBox _symbol = MakeCombo(editable: false);
    /// <summary>Bold footer strip that mirrors the grid's columns and holds the totals row
    /// (docked below the grid in <see cref="BuildFoot"/>).</summary>
    private readonly DataGridView _foot = new DataGridView();

    /// <summary>The leading "All" account row — selecting it is the unfiltered default (no user_id).</summary>
    private readonly UserOption _allUsers = new UserOption(0, "All");

    public ScriptwisePlPage(ApiClient api, Session session) : base(api, session)
    {
        // Maps the day to days since Monday: Sunday (0) gives (0+6)%7 = 6 and Wednesday (3) gives
        // 2, so From starts on this week's Monday.
        int offset = ((int)DateTime.Today.DayOfWeek + 6) % 7; // week starts Monday
        _from.Value = DateTime.Today.AddDays(-offset);
        AddField("From :", _from);
        AddField("To :", _to);
        AddField("Username :", _user);
        AddField("Exchange :", _exchange);
        AddField("Symbols :", _symbol);
        Build();
        BuildFoot();
        // Shows only the "All" entry until StartAsync adds the fetched accounts.
        SetItems(_user, [_allUsers]);
        SetItems(_exchange, ["All", "OTHERS", .. RejectionData.KnownExchanges]);
        SetItems(_symbol, ["All"]);
        // Starts at 1 so that Description in column 0 keeps its default alignment.
        for (int i = 1; i < Grid.Columns.Count; i++)
        {
            Grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        Show([]);
    }

    /// <summary>Accounts dropdown from <c>GET /api/admin/users</c>; the Symbols list is accumulated from the loaded
    /// result in <see cref="ViewAsync"/>.</summary>
    protected override async Task StartAsync()
    {
        try
        {
            var users = await FetchUsersAsync();
            // Keeps "All" first and selected, so index 0 always means no user_id filter.
            SetItems(_user, new[] { _allUsers }.Concat(users), _allUsers);
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), error: true); }
    }

    protected override async Task ViewAsync()
    {
        // The Busy flag drops clicks while a load is running, and the finally block clears it on
        // every exit path, including the early Preview return.
        if (Busy) return;
        Busy = true; ViewButton.Enabled = false; SetStatus("Loading…");
        try
        {
            // In preview mode the grid is cleared and no request is sent.
            if (Preview)
            {
                Show([]);
                SetStatus("");
                return;
            }
            string path = "api/admin/reports/scriptwise-pl?period=" + Uri.EscapeDataString(Period());
            // The "All" row has Id 0, so it adds no user_id parameter.
            if (_user.SelectedItem is UserOption u && u.Id > 0) path += "&user_id=" + u.Id.ToString(CultureInfo.InvariantCulture);
            // Index 0 is "All", so only a chosen exchange or script is sent, and the text is
            // escaped.
            if (_exchange.SelectedIndex > 0) path += "&exchange=" + Uri.EscapeDataString((string)_exchange.SelectedItem!);
            if (_symbol.SelectedIndex > 0) path += "&script=" + Uri.EscapeDataString((string)_symbol.SelectedItem!);
            // The document is disposed at the end of the try block, so every value is copied into
            // a PlLine before then.
            using var doc = await Api.GetJsonAsync(path);
            var lines = new List<PlLine>();
            var scripts = new List<string> { "All" }; // accumulated from the results
            // If "rows" is missing or is not an array, the result is an empty grid with the "No
            // scripts" status.
            if (doc.RootElement.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in rows.EnumerateArray())
                {
                    string name = Txt(r, "description");
                    // Falls back to the symbol when a row has no description.
                    if (name.Length == 0) name = Txt(r, "symbol");
                    // Duplicates are dropped case-insensitively, and unnamed rows still go into
                    // the grid but not into the Symbols list.
                    if (name.Length > 0 && !scripts.Contains(name, StringComparer.OrdinalIgnoreCase)) scripts.Add(name);
                    // Others and Margin are always 0 here, and the trade count is truncated from a
                    // double.
                    lines.Add(new PlLine(name, Num(r, "pl"), Num(r, "brk"), 0, Num(r, "total"), Num(r, "mtm_pl"), Num(r, "netpl"), (int)Num(r, "trades"), 0));
                }
            }
            // If nothing is selected, "All" is used.
            if (_symbol.SelectedItem is not string keep) keep = "All";
            // If the last chosen script is missing from the new results, the selection goes back
            // to "All".
            SetItems(_symbol, scripts, scripts.Contains(keep) ? keep : "All");
            Show(lines);
            SetStatus(lines.Count == 0 ? "No scripts in this filter." : "");
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), error: true); }
        finally { Busy = false; ViewButton.Enabled = true; }
    }

    protected override void ClearFilters()
    {
        // Resets the same Monday-to-today range as the constructor.
        int offset = ((int)DateTime.Today.DayOfWeek + 6) % 7;
        _from.Value = DateTime.Today.AddDays(-offset);
        _to.Value = DateTime.Today;
        if (_user.Items.Count > 0) _user.SelectedIndex = 0;
        if (_exchange.Items.Count > 0) _exchange.SelectedIndex = 0;
        // The Symbols list shrinks to "All" until the next load refills it.
        SetItems(_symbol, ["All"]);
        Show([]);
        SetStatus("");
    }

    /// <summary>
    /// Clears the grid, adds a row per line, colours the signed columns and sums every column.
    /// Totals are summed from the unrounded doubles, so the footer can differ by a cent from adding
    /// up the displayed two-decimal values.
    /// </summary>
    private void Show(List<PlLine> lines)
    {
        Grid.Rows.Clear();
        double tPl = 0, tBrk = 0, tOth = 0, tTotal = 0, tMtm = 0, tNet = 0;
        int tTrades = 0;
        foreach (var l in lines)
        {
            // Cells(true) formats every amount with two decimals.
            int row = Grid.Rows.Add(l.Cells(true));
            Paint(row, 1, l.Pl);
            Paint(row, 4, l.Total);
            Paint(row, 5, l.Mtm);
            Paint(row, 6, l.Net);
            tPl += l.Pl; tBrk += l.Brk; tOth += l.Others; tTotal += l.Total; tMtm += l.Mtm; tNet += l.Net; tTrades += l.Trades;
        }
        if (_foot.Columns.Count == Grid.Columns.Count) // footer columns exist only once BuildFoot has mirrored the grid
        {
            _foot.Rows.Clear();
            _foot.Rows.Add("Total:", N(tPl), N(tBrk), N(tOth), N(tTotal), N(tMtm), N(tNet), tTrades.ToString(CultureInfo.InvariantCulture));
        }
        Grid.ClearSelection();
    }

    private void Paint(int row, int col, double value)
    {
        // Values under 0.005 in size show as 0.00 and keep the default colour. For example, -0.004
        // stays uncoloured and -0.006 is painted Down.
        if (Math.Abs(value) >= 0.005) Grid.Rows[row].Cells[col].Style.ForeColor = value > 0 ? Theme.Up : Theme.Down;
    }

    /// <summary>Footer row: the grid's columns (not sortable) pinned under the data grid, no scrollbars, row or
    /// column headers, in a bold font.</summary>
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
        _foot.GridColor = Color.FromArgb(220, 224, 230);
        _foot.CellBorderStyle = DataGridViewCellBorderStyle.Single;
        _foot.RowTemplate.Height = S(26);
        _foot.Font = Theme.Ui(9, FontStyle.Bold);
        // DefaultCellStyle (not ColumnHeadersDefaultCellStyle) — ColumnHeadersVisible=false means no header row, so paint from this one
        _foot.DefaultCellStyle.BackColor = Color.White;
        _foot.DefaultCellStyle.SelectionBackColor = Color.White;
        _foot.DefaultCellStyle.SelectionForeColor = Color.Black;
        // Each footer column copies the fill weight, minimum width and current alignment of the
        // grid column at the same index, so the totals line up under the data.
        foreach (DataGridViewColumn c in Grid.Columns)
        {
            _foot.Columns.Add(new DataGridViewTextBoxColumn
            {
                FillWeight = c.FillWeight,
                MinimumWidth = c.MinimumWidth,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = { Alignment = c.DefaultCellStyle.Alignment },
            });
        }
        _foot.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        Controls.Add(_foot);
        // WinForms docks controls from the highest child index down. Placing the footer just above
        // the grid's index lets it take its bottom strip before the grid is laid out.
        Controls.SetChildIndex(_foot, Controls.IndexOf(Grid) + 1);
        Show([]); // redraws now that _foot.Columns is populated
    }

    /// <summary>
    /// Sends the period as both dates in yyyy-MM-dd form joined by " To ".
    /// </summary>
    private string Period() =>
        _from.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " To " + _to.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The latest selectable date is tomorrow.
    /// </summary>
    private static DateTimePicker Date() => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "M/d/yyyy",
        Value = DateTime.Today,
        MaxDate = DateTime.Today.AddDays(1),
    };

    /// <summary>
    /// Strings are returned as they are and numbers as their raw JSON text; any other kind, a
    /// missing property or a non-object gives "".
    /// </summary>
    protected static string Txt(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var e)
            ? e.ValueKind switch { JsonValueKind.String => e.GetString() ?? "", JsonValueKind.Number => e.ToString(), _ => "" }
            : "";

    protected static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var e)) return 0;
        // Native numbers are read directly. Numeric strings such as "12.5" are parsed with
        // invariant culture, and anything else gives 0.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out double d)) return d;
        return e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) ? p : 0;
    }

    /// <summary>A loaded row for the grid.</summary>
    protected sealed record PlLine(string Name, double Pl, double Brk, double Others, double Total, double Mtm, double Net, int Trades, double Margin)
    {
        /// <summary>
        /// Returns eight cells with Margin left out. With money set to false, Z shows near-zero
        /// amounts as a bare "0".
        /// </summary>
        public string[] Cells(bool money) =>
            [Name, money ? N(Pl) : Z(Pl), money ? N(Brk) : Z(Brk), money ? N(Others) : Z(Others), money ? N(Total) : Z(Total),
             money ? N(Mtm) : Z(Mtm), money ? N(Net) : Z(Net), Trades.ToString(CultureInfo.InvariantCulture)];

        /// <summary>
        /// For example, 0.004 gives "0", while 0.005 gives "0.01" because it is formatted to two
        /// decimals.
        /// </summary>
        private static string Z(double v) => Math.Abs(v) < 0.005 ? "0" : v.ToString("0.00", CultureInfo.InvariantCulture);

        private static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
