/*
 * Shows a weekly admin report in a grid, either for all users or for one. StartAsync fills the
 * user combo with an "All Users" entry (Id 0) followed by the fetched users. ViewAsync fetches the
 * weekly report and a per-user P/L share map, and hands both to the parser. Show then fills the
 * rows and colours the P/L cells. The Busy flag stops loads from overlapping, and an 8-second
 * timer behind the Auto Refresh switch re-runs ViewAsync while the page is visible.
 */
using System.Linq;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

// Weekly Admin — filtered by user, plus 3 admin/commission columns
public sealed class WeeklyAdminPage : ReportPageBase
{
    readonly ComboBox _user = MakeCombo();
    readonly ToggleSwitch _auto = new();
    readonly Label _autoLabel = new() { Text = "Auto Refresh", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 8000 };
    /// <summary>
    /// Entry with Id 0. ViewAsync sends user_id only for Ids above zero, so picking this entry
    /// leaves the report unfiltered.
    /// </summary>
    readonly UserOption _allUsers = new(0, "All Users");
    protected override string ReportTitle => "Weekly Admin";
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => new[]
    {
        ("Username", 11f, 110), ("Name", 11f, 110), ("ParentUser", 11f, 110), ("Admin %", 8f, 72),
        ("Admin Brk %", 9f, 90), ("Realised P/L", 10f, 100), ("M2M P/L", 9f, 90), ("Total P/L", 9f, 90),
        ("Brk", 8f, 70), ("Net P/L", 9f, 90),
        ("Admin P/L", 9f, 90), ("Admin Brk", 9f, 90), ("Admin Net P/L", 11f, 110)
    };

    public WeeklyAdminPage(ApiClient api, Session session) : base(api, session)
    {
        AddField("Username :", _user);
        StatusGap = 74;
        ExtraLayout = (y, fx, fw) =>
        {
            _autoLabel.SetBounds(S(8), y + S(6), S(100), S(24));
            _auto.SetBounds(S(112), y + S(8), S(40), S(20));
        };
        _autoLabel.Font = Theme.Ui(8.5f, FontStyle.Bold);
        FilterPanel.Controls.Add(_autoLabel);
        FilterPanel.Controls.Add(_auto);
        Build();
        // green View button
        ViewButton.BackColor = Color.FromArgb(22, 150, 70);
        ViewButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(36, 170, 88);
        ViewButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(16, 120, 55);
        SetItems(_user, new[] { _allUsers });
        // Right-aligns every column from index 3 (Admin %) onward. Username, Name and ParentUser
        // keep the default alignment.
        for (var c = 3; c < Grid.Columns.Count; c++) Grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // A tick is skipped while a load is running or the page is hidden.
        _timer.Tick += async (_, _) => { if (!Busy && Visible) await ViewAsync(); };
        // The timer runs only when the switch is on and Preview is off. Switching on also loads
        // once straight away instead of waiting 8 seconds for the first tick.
        _auto.CheckedChanged += async (_, _) => { _timer.Enabled = _auto.Checked && !Preview; if (_auto.Checked) await ViewAsync(); };
        Disposed += (_, _) => _timer.Dispose();
    }

    protected override async Task StartAsync()
    {
        try
        {
            var users = await FetchUsersAsync();
            SetItems(_user, new[] { _allUsers }.Concat(users), _allUsers);
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
    }

    protected override async Task ViewAsync()
    {
        if (Busy) return;
        Busy = true; ViewButton.Enabled = false; SetStatus("Loading…");
        var selected = _user.SelectedItem as UserOption;
        try
        {
            // In Preview mode no request is made and the grid is cleared. The finally block still
            // resets Busy and the button.
            if (Preview) { Show(new List<WeeklyAdminRow>()); SetStatus(""); return; }
            var path = "api/admin/reports/weekly?period=This%20Week";
            // Example: a user with Id 42 gives
            // api/admin/reports/weekly?period=This%20Week&user_id=42. The invariant culture keeps
            // the number free of locale formatting.
            if (selected is not null && selected.Id > 0) path += "&user_id=" + selected.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            using var doc = await Api.GetJsonAsync(path);
            // P/L sharing % per user, passed on to the report parser.
            var share = new Dictionary<long, double>();
            // Only network errors from the user-list fetch are swallowed. The report still shows,
            // and the parser gets an empty or partial share map.
            try
            {
                using var userList = await Api.GetJsonAsync("api/admin/reports/user-list?scope=all");
                // If an Id appears more than once, the last PlShare seen is kept.
                foreach (var r in UserListData.Parse(userList.RootElement)) share[r.Id] = r.PlShare;
            }
            catch (Exception ex) when (IsNetworkError(ex)) { }
            Show(WeeklyAdminData.Parse(doc.RootElement, share));
            SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
        finally { Busy = false; ViewButton.Enabled = true; }
    }

    protected override void ClearFilters()
    {
        // Turning the switch off also stops the timer through its CheckedChanged handler.
        _auto.Checked = false; if (_user.Items.Count > 0) _user.SelectedIndex = 0;
        Show(new List<WeeklyAdminRow>()); SetStatus("");
    }

    void Show(List<WeeklyAdminRow> rows)
    {
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            var i = Grid.Rows.Add(r.Cells());
            // The indexes follow ColumnDefs: 5 Realised, 6 M2M, 7 Total, 9 Net, 10 Admin P/L, 12
            // Admin Net P/L. The Brk and Admin Brk columns are never coloured.
            Paint(i, 5, r.Realised); Paint(i, 6, r.Mtm); Paint(i, 7, r.Total);
            Paint(i, 9, r.Net); Paint(i, 10, r.AdminPl); Paint(i, 12, r.AdminNet);
        }
    }
    void Paint(int row, int col, double value)
    {
        // Magnitudes below 0.005 keep the default colour. For example, 0.004 stays uncoloured,
        // while -0.01 gets Theme.Down.
        if (Math.Abs(value) < 0.005) return;
        Grid.Rows[row].Cells[col].Style.ForeColor = value > 0 ? Theme.Up : Theme.Down;
    }
}
