/*
 * Shows a profit-and-loss grid for one user or for all users. The data comes from the client-pl
 * report endpoint, or from sample data in preview mode. StartAsync loads the user list and then
 * runs a first ViewAsync. ViewAsync fetches the report, may refill the user combo, and passes rows
 * to Fill, which adds a summed total row and calls AddRow for each row. The Busy flag from the
 * base class keeps timer ticks, toggle changes and combo picks from starting overlapping fetches.
 */
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// Profit and Loss report. Parameters per the client-pl endpoint: username,
/// auto refresh. Rows: per-user Realised / M2M / Total. 5-second auto refresh.
/// </summary>
public sealed class ProfitLossPage : ReportPageBase
{
    protected override string ReportTitle => "Profit and Loss";
    /// <summary>
    /// The loops below treat index 0 as the name column and indexes 1 to 3 as amounts.
    /// </summary>
    protected override (string, float, int)[] ColumnDefs => new (string, float, int)[]
    {
        ("UserName", 28f, 140),
        ("Realised P&L", 24f, 110),
        ("M2M P&L", 24f, 110),
        ("Total", 24f, 110),
    };

    private readonly ComboBox _user = MakeCombo();
    private readonly ToggleSwitch _auto = new();
    private readonly Label _autoLabel = new() { Text = "Auto Refresh", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 5000 };
    /// <summary>
    /// Id 0 marks this entry, and ViewAsync sends no user_id filter for any Id of 0 or below.
    /// </summary>
    private readonly UserOption _allUsers = new(0, "All Users");
    /// <summary>
    /// One font is shared by every total row, and the Disposed handler frees it.
    /// </summary>
    private readonly Font _totalFont = Theme.Ui(9f, FontStyle.Bold | FontStyle.Italic);

    public ProfitLossPage(ApiClient api, Session session) : base(api, session)
    {
        AddField("Username :", _user);
        StatusGap = 74;
        ExtraLayout = (y, fx, fw) =>
        {
            _autoLabel.SetBounds(S(4), y + S(2), S(92), S(24));
            // The switch starts at 4 plus 94, which leaves a 2-unit gap after the 92-wide label.
            _auto.SetBounds(S(4) + S(94), y + S(4), S(38), S(20));
        };
        _autoLabel.Font = Theme.Ui(8.5f, FontStyle.Bold);
        FilterPanel.Controls.Add(_autoLabel);
        FilterPanel.Controls.Add(_auto);
        Build();
        ViewButton.Text = "Apply";
        // The combo starts with only All Users, so the filter works before StartAsync loads the
        // list.
        SetItems(_user, new[] { _allUsers });
        // Starting at 1 leaves the username column left-aligned.
        for (int c = 1; c < Grid.Columns.Count; c++)
        {
            Grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Grid.Columns[c].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        Grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);

        // Ticks are skipped while a fetch runs or the page is hidden, so slow requests never
        // stack.
        _timer.Tick += async (_, _) => { if (!Busy && Visible) await ViewAsync(); };
        _auto.CheckedChanged += async (_, _) => { _timer.Enabled = _auto.Checked; if (_auto.Checked) await ViewAsync(); };
        // The Focused check lets only user picks refresh, so SetItems changes made in code do not
        // start a fetch.
        _user.SelectedIndexChanged += async (_, _) => { if (_user.Focused) await ViewAsync(); };
        Disposed += (_, _) => { _timer.Dispose(); _totalFont.Dispose(); };
    }

    protected override async Task StartAsync()
    {
        try
        {
            var users = Preview ? UserListData.ToOptions(UserListData.Sample()) : await FetchUsersAsync();
            // On a network error the list stays at All Users, and the report is still requested
            // below.
            if (!IsDisposed) SetItems(_user, new[] { _allUsers }.Concat(users).ToList(), _allUsers);
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
        await ViewAsync();
    }

    protected override async Task ViewAsync()
    {
        // A call made while another is running is dropped, not queued.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        // The selection is read before any await, so the pick at call time decides the filter.
        var picked = _user.SelectedItem as UserOption;
        try
        {
            ProfitLossData data;
            if (Preview)
            {
                await Task.Delay(100);
                data = ProfitLossData.Sample();
            }
            else
            {
                // GET /api/admin/reports/client-pl
                var url = "api/admin/reports/client-pl?period=" + Uri.EscapeDataString("This Week");
                // For example, a pick with Id 7 appends "&user_id=7", and All Users or no pick
                // appends nothing.
                if (picked != null && picked.Id > 0) url += "&user_id=" + picked.Id;
                using var json = await Api.GetJsonAsync(url);
                data = ProfitLossData.Parse(json.RootElement);
            }
            if (IsDisposed) return;
            // This refills the combo from the report's users only when it holds just All Users. It
            // keeps the earlier pick if that user is still present.
            if (data.Users.Count > 0 && _user.Items.Count <= 1)
            {
                var sel = picked != null && picked.Id > 0 ? data.Users.FirstOrDefault(u => u.Id == picked.Id) : null;
                SetItems(_user, new[] { _allUsers }.Concat(data.Users).ToList(), sel ?? _allUsers);
            }
            Fill(data.RowsWithAllUsers(picked?.Id));
            SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
        finally
        {
            if (!IsDisposed) { Busy = false; ViewButton.Enabled = true; }
        }
    }

    /// <summary>Money format: drop trailing .00 on whole values.</summary>
    private static string Amount(double v)
    {
        // For example, 0.004 gives "0", 1500.003 gives 1500 in N0 form, and 12.5 gives N2 form.
        if (Math.Abs(v) < 0.005) return "0";
        if (Math.Abs(v - Math.Round(v)) < 0.005) return Math.Round(v).ToString("N0", Draw.In);
        return v.ToString("N2", Draw.In);
    }

    private void Fill(IReadOnlyList<PlRow> rows)
    {
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        // The total is built first, so it lands at grid index 0 at the top.
        var total = new PlRow(0, "TOTAL", rows.Sum(r => r.Realised), rows.Sum(r => r.M2m), rows.Sum(r => r.Total));
        AddRow(total, true);
        foreach (var r in rows) AddRow(r, false);
        Grid.ClearSelection();
        Grid.ResumeLayout();
    }

    protected override void ClearFilters()
    {
        _auto.Checked = false;
        // Index 0 is All Users.
        if (_user.Items.Count > 0) _user.SelectedIndex = 0;
        _ = ViewAsync();
    }

    private void AddRow(PlRow r, bool isTotal)
    {
        int i = Grid.Rows.Add(r.Username, Amount(r.Realised), Amount(r.M2m), Amount(r.Total));
        var row = Grid.Rows[i];
        if (isTotal)
        {
            row.DefaultCellStyle.BackColor = Color.FromArgb(205, 205, 205);
            // The selection colour matches the back colour, so the total row never shows a
            // highlight.
            row.DefaultCellStyle.SelectionBackColor = row.DefaultCellStyle.BackColor;
            row.DefaultCellStyle.Font = _totalFont;
        }
        else
        {
            // Rows are shaded by grid index, and because the total takes index 0, the first data
            // row is grey.
            row.DefaultCellStyle.BackColor = i % 2 == 1 ? Color.FromArgb(240, 240, 240) : Color.White;
        }
        for (int c = 1; c <= 3; c++)
        {
            double v = c == 1 ? r.Realised : c == 2 ? r.M2m : r.Total;
            // The same 0.005 threshold as Amount applies, so a value shown as "0" is never
            // coloured up or down.
            row.Cells[c].Style.ForeColor = Math.Abs(v) < 0.005 ? Theme.TextDark
                : v > 0 ? Theme.Up : Theme.Down;
        }
    }
}
