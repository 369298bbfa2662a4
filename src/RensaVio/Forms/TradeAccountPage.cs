/*
 * Shows a per-user account grid of P/L, balance and margin figures, optionally filtered to one
 * user. StartAsync fills the user combo. ViewAsync loads the client P/L report, then overlays each
 * user's margin, summed from the open-positions report, before sorting the rows into the grid. The
 * Busy flag keeps the button, the auto-refresh timer and the toggle from starting overlapping
 * loads. In preview mode, sample data replaces every network call and the timer is never enabled.
 */
using System.Drawing;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

// Trade Account — all-user P/L report plus margin from the open positions report.
public sealed class TradeAccountPage : ReportPageBase
{
    private readonly ComboBox _user = MakeCombo(false);
    private readonly ToggleSwitch _auto = new();
    private readonly Label _autoLabel = new()
    {
        Text = "Auto Refresh",
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleLeft,
        BackColor = Color.Transparent,
    };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 8000 };   // 8 s re-read
    /// <summary>
    /// Id 0 marks the all-users choice: ViewAsync sends user_id only for ids above zero.
    /// </summary>
    private readonly UserOption _allUsers = new(0, "All Users");

    public TradeAccountPage(ApiClient api, Session session) : base(api, session)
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
        // Runs after the auto-refresh controls and ExtraLayout are set up; the grid column styling
        // below comes after it.
        Build();

        ViewButton.BackColor = Color.FromArgb(22, 150, 70);
        ViewButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(36, 170, 88);
        ViewButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(16, 120, 55);

        SetItems(_user, new[] { _allUsers });
        // Columns 0 and 1 hold names; every column from PL through MarginLevel is numeric and
        // right-aligned.
        for (int c = 2; c < Grid.Columns.Count; c++)
            Grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        // A tick is skipped while a load is running or the page is hidden, so slow responses don't
        // stack up.
        _timer.Tick += async (_, _) => { if (!Busy && Visible) await ViewAsync(); };
        _auto.CheckedChanged += async (_, _) =>
        {
            _timer.Enabled = _auto.Checked && !Preview;
            // Switching on loads at once instead of waiting for the first 8 s tick.
            if (_auto.Checked) await ViewAsync();
        };
        Disposed += (_, _) => _timer.Dispose();

        SetRecords(0);
    }

    protected override string ReportTitle => "Trade Account";

    // Username, ParentUser, P/L, Brk, Balance, M2M P/L, Net P/L, Credit, Equity,
    // MarginUsed, FreeMargin, MarginLevel.
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs =>
    [
        ("Username", 12, 110), ("ParentUser", 12, 110), ("PL", 8, 80), ("Brk", 8, 70),
        ("Balance", 10, 90), ("M2M P/L", 9, 90), ("Net P/L", 9, 90), ("Credit", 9, 90),
        ("Equity", 9, 90), ("MarginUsed", 10, 100), ("FreeMargin", 10, 100), ("MarginLevel", 9, 90),
    ];

    protected override async Task StartAsync()
    {
        try
        {
            var opts = Preview
                ? UserListData.ToOptions(UserListData.Sample())
                : await FetchUsersAsync();
            // The page may have been closed during the await.
            if (!IsDisposed)
                SetItems(_user, new[] { _allUsers }.Concat(opts).ToList(), _allUsers);
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
    }

    protected override async Task ViewAsync()
    {
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…", false);
        try
        {
            List<TradeAccountRow> rows; List<UserOption> users;
            if (Preview)
            {
                await Task.Delay(80);
                rows = TradeAccountData.Sample();
                users = [new UserOption(2, "DEMOCLIENT")];
            }
            else
            {
                var sel = _user.SelectedItem as UserOption;
                // The period runs from a fixed start to today as yyyy-MM-dd and is escaped because
                // it contains spaces.
                string period = Uri.EscapeDataString($"2020-01-01 To {DateTime.Today:yyyy-MM-dd}");
                string path = $"api/admin/reports/client-pl?period={period}";
                if (sel != null && sel.Id > 0) path += $"&user_id={sel.Id}";
                using var doc = await Api.GetJsonAsync(path);
                (rows, users) = TradeAccountData.Parse(doc.RootElement);
                // Margin comes from a second report and is merged into the P/L rows.
                await ApplyMarginAsync(rows);
            }

            if (IsDisposed) return;
            // The combo is rebuilt only when it still holds just All Users, for example after
            // StartAsync failed. The previous user stays selected if the report returned it;
            // otherwise All Users is selected.
            if (users.Count > 0 && _user.Items.Count <= 1)
            {
                var keep = _user.SelectedItem as UserOption;
                var restore = keep != null && keep.Id > 0 ? users.FirstOrDefault(u => u.Id == keep.Id) : null;
                SetItems(_user, new[] { _allUsers }.Concat(users).ToList(), restore ?? _allUsers);
            }
            Show(rows);
            SetStatus("", false);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // Clearing the grid keeps stale figures from showing beside the error.
            Grid.Rows.Clear();
            SetRecords(0);
            SetStatus(ErrorText(ex), true);
        }
        finally
        {
            // After disposal the controls are left alone.
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    // open-positions is warm-gated: while warming, wait and retry (bounded).
    private async Task ApplyMarginAsync(List<TradeAccountRow> rows)
    {
        try
        {
            UserWisePositionData data = new();
            // Up to three requests, each followed by a 1.2 s pause while the report is still
            // warming, so at most about 3.6 s is spent waiting. If it is still warming after the
            // third attempt, the last parsed data is used.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                using var doc = await Api.GetJsonAsync("api/admin/reports/open-positions");
                data = UserWisePositionData.Parse(doc.RootElement);
                if (!data.Warming) break;
                await Task.Delay(1200);
            }
            // Each user's position margins are summed; for example, positions with 100 and 250
            // give 350. Users with no positions keep the Margin value they were parsed with.
            var marginByUser = data.Rows
                .GroupBy(r => r.UserId)
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Margin));
            foreach (var row in rows)
                if (marginByUser.TryGetValue(row.UserId, out var m))
                    row.Margin = m;
        }
        catch (Exception ex) when (IsNetworkError(ex)) { }
    }

    private void Show(IReadOnlyList<TradeAccountRow> rows)
    {
        static string Money(double v) => v.ToString("N2", Draw.In);
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        // Rows are sorted by username, ignoring case, whatever order the server used.
        foreach (var r in rows.OrderBy(r => r.Username, StringComparer.OrdinalIgnoreCase))
        {
            int i = Grid.Rows.Add(r.Username, r.Parent, Money(r.Pl), Money(r.Brk), Money(r.Balance),
                Money(r.M2m), Money(r.Net), Money(r.Credit), Money(r.Equity), Money(r.Margin),
                Money(r.Free), Money(r.Level));
            // Only PL, M2M P/L and Net P/L get gain or loss colours.
            Paint(Grid.Rows[i].Cells[2], r.Pl);
            Paint(Grid.Rows[i].Cells[5], r.M2m);
            Paint(Grid.Rows[i].Cells[6], r.Net);
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
        SetRecords(rows.Count);
    }

    private static void Paint(DataGridViewCell cell, double v)
    {
        // Values under 0.005 in magnitude, which format as zero at two decimals, keep the default
        // colour.
        if (Math.Abs(v) < 0.005) return;
        cell.Style.ForeColor = v > 0 ? Theme.Up : Theme.Down;
    }

    protected override void ClearFilters()
    {
        // Turning the switch off also stops the timer through its change handler.
        _auto.Checked = false;
        // Index 0 is All Users.
        if (_user.Items.Count > 0) _user.SelectedIndex = 0;
        Grid.Rows.Clear();
        SetRecords(0);
        SetStatus("", false);
    }
}
