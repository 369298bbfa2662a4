/*
 * Shows open positions for one user or for all users in a grid, and exports a weekly PDF statement
 * for a single user. StartAsync fills the user list, and ViewAsync fetches positions and hands
 * them to Show, which fills the grid and the P/L footer. A click on the first column, or
 * ExportPrimary, asks for a file path before SaveBillAsync fetches the bill for the chosen week
 * and writes it. The Busy flag is shared by ViewAsync and SaveBillAsync, so neither request starts
 * while the other is running.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

public sealed class BillGeneratePage : ReportPageBase
{
    private readonly ComboBox _user = MakeCombo(false);
    private readonly ComboBox _period = MakeCombo(false);
    /// <summary>
    /// An entry with Id 0 means no user filter, because every caller treats only Id &gt; 0 as a
    /// single user.
    /// </summary>
    private readonly UserOption _allUsers = new(0, "All Users");
    private readonly Session _session;
    /// <summary>
    /// The list is computed once, so the weeks offered follow the day the page was created.
    /// </summary>
    private readonly List<WeekChoice> _weeks = Weeks();
    /// <summary>
    /// When this has a positive Id, it is preselected in place of the session user.
    /// </summary>
    private readonly UserListRow? _focus;

    protected override string ReportTitle => "Bill Generate";
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => OpenPctData.Columns;

    public BillGeneratePage(ApiClient api, Session session)
        : this(api, session, null)
    {
    }

    public BillGeneratePage(ApiClient api, Session session, UserListRow? focus)
        : base(api, session)
    {
        _session = session;
        _focus = focus;
        AddField("Username :", _user);
        AddField("Period :", _period);
        Build();
        SetFilterVisible(false);

        // Until StartAsync loads users, only the all-users entry is offered.
        SetItems(_user, new[] { _allUsers }, null);
        SetItems(_period, _weeks, null);
        Grid.Columns[0].DefaultCellStyle.ForeColor = Color.FromArgb(20, 90, 180);
        Grid.Columns[0].DefaultCellStyle.Font = Theme.Ui(9.0F, FontStyle.Bold);
        for (var i = 1; i < Grid.Columns.Count; i++)
        {
            // Columns 0, 2 and 3 keep the default alignment, and every other column is
            // right-aligned.
            if (i is not (2 or 3))
                Grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        // A row index of -1 is the header, so header clicks are ignored. The export uses the combo
        // selections, not the clicked row.
        Grid.CellClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 0)
                ExportPrimary();
        };
        SetFooter("Total P/L : 0.00", 0, 8);
    }

    protected override async Task StartAsync()
    {
        try
        {
            var users = await FetchUsersAsync();
            UserOption selected;
            if (_focus is { Id: > 0 })
            {
                // A focused user that is missing from the list still gets an entry, labelled by
                // username or by name when the username is empty.
                selected = users.FirstOrDefault(u => u.Id == _focus.Id) ??
                           new UserOption(_focus.Id, _focus.Username.Length > 0 ? _focus.Username : _focus.Name);
            }
            else
            {
                // If the session user is not listed, the selection falls back to all users.
                selected = users.FirstOrDefault(u => u.Id == _session.UserId) ?? _allUsers;
            }

            SetItems(_user, new[] { _allUsers }.Concat(users), selected);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), true);
        }
    }

    protected override async Task ViewAsync()
    {
        if (Busy)
            return;

        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…");
        var user = _user.SelectedItem as UserOption;

        try
        {
            // Preview mode empties the grid without any request.
            if (Preview)
            {
                Show([], 0);
                SetStatus("");
                return;
            }

            var url = "api/admin/reports/open-positions";
            if (user is { Id: > 0 })
                url += "?user_id=" + user.Id.ToString(CultureInfo.InvariantCulture);

            var data = new OpenPctData();
            // While the response is marked warming, the page asks again, up to four times, with a
            // 1.5-second pause after each warming reply, which is 6 seconds at most. After the
            // fourth reply, that reply is shown even if it is still warming.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                using var doc = await Api.GetJsonAsync(url);
                data = OpenPctData.Parse(doc.RootElement, _session.UserId);
                if (!data.Warming)
                    break;
                await Task.Delay(1500);
            }

            Show(data.Rows, data.TotalPl);
            SetStatus(data.Rows.Count == 0 ? "No open position in this filter." : "");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), true);
        }
        finally
        {
            Busy = false;
            ViewButton.Enabled = true;
        }
    }

    protected override void ClearFilters()
    {
        // The selection order is the focused user, then the session user, then all users. If the
        // chosen item is not in Items, the index stays -1, so the code falls back to the first
        // entry.
        if (_user.Items.Count > 0)
        {
            var selected = _focus is { Id: > 0 }
                ? _user.Items.OfType<UserOption>().FirstOrDefault(u => u.Id == _focus.Id)
                : null;
            selected ??= _user.Items.OfType<UserOption>().FirstOrDefault(u => u.Id == _session.UserId);
            _user.SelectedItem = selected ?? _allUsers;
            if (_user.SelectedIndex < 0)
                _user.SelectedIndex = 0;
        }

        // Index 0 is the current week.
        if (_period.Items.Count > 0)
            _period.SelectedIndex = 0;

        Show([], 0);
        SetStatus("");
    }

    protected override void ExportPrimary()
    {
        if (Preview)
            return;

        var user = _user.SelectedItem as UserOption;
        // A bill needs one user, so the filter panel is revealed to let the user pick one.
        if (user is not { Id: > 0 })
        {
            SetFilterVisible(true);
            SetStatus("Select one user, then export the bill.", true);
            return;
        }

        if (_period.SelectedItem is not WeekChoice week)
        {
            SetStatus("Select a week.", true);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Filter = "PDF file (*.pdf)|*.pdf",
            FileName = "Weekly_M2M_Statement.pdf",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            return;

        // The task is not awaited, and failures are reported by SaveBillAsync's own catch blocks.
        _ = SaveBillAsync(user, week, dialog.FileName);
    }

    private async Task SaveBillAsync(UserOption user, WeekChoice week, string path)
    {
        // ExportPrimary does not check Busy, so an export asked for during a load is dropped here.
        if (Busy)
            return;

        Busy = true;
        SetStatus("Building bill…");
        try
        {
            // The label contains spaces, so it is escaped, while the dates go as invariant
            // yyyy-MM-dd text.
            var url = "api/admin/reports/live-m2m-bill?user_id=" +
                      user.Id.ToString(CultureInfo.InvariantCulture) +
                      "&period=" + Uri.EscapeDataString(week.Label) +
                      "&from=" + week.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                      "&to=" + week.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            using var doc = await Api.GetJsonAsync(url);
            var data = doc.RootElement;
            // Only an explicit false status stops the export, and a missing status counts as
            // success.
            if (data.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.False)
            {
                var message = data.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String
                    ? msg.GetString()
                    : "Bill failed.";
                SetStatus(message ?? "Bill failed.", true);
                return;
            }

            BillStatement.Write(data.GetRawText(), path);
            SetStatus("Saved: " + Path.GetFileName(path));
            // Opens the saved PDF with the program the shell associates with it.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), true);
        }
        catch (Exception ex)
        {
            SetStatus("Export failed: " + ex.Message, true);
        }
        finally
        {
            Busy = false;
        }
    }

    private void Show(List<OpenPctRow> rows, double total)
    {
        Grid.Rows.Clear();
        foreach (var row in rows)
        {
            var idx = Grid.Rows.Add(row.Cells());
            // Column 12 holds P/L. The ±0.005 band keeps values that print as 0.00 in the default
            // colour.
            Grid.Rows[idx].Cells[12].Style.ForeColor = row.Pl > 0.005 ? Theme.Up : row.Pl < -0.005 ? Theme.Down : Grid.DefaultCellStyle.ForeColor;
        }

        SetFooter("Total P/L : " + total.ToString("0.00", CultureInfo.InvariantCulture), total, 8);
    }

    private static List<WeekChoice> Weeks()
    {
        var culture = CultureInfo.GetCultureInfo("en-GB");
        // DayOfWeek counts Sunday as 0. For a Sunday, (0+6)%7 = 6, so the Monday is six days back,
        // and for a Wednesday, (3+6)%7 = 2.
        var isoDow = ((int)DateTime.Today.DayOfWeek + 6) % 7; // Monday = 0
        var thisMonday = DateTime.Today.AddDays(-isoDow);
        var weeks = new List<WeekChoice>();
        // Builds eight Monday-to-Sunday weeks, newest first, starting with the current one.
        for (var i = 0; i < 8; i++)
        {
            var monday = thisMonday.AddDays(-7 * i);
            var sunday = monday.AddDays(6);
            weeks.Add(new WeekChoice(
                monday.ToString("dd MMM yyyy", culture) + " To " + sunday.ToString("dd MMM yyyy", culture),
                monday,
                sunday));
        }

        return weeks;
    }

    private sealed record WeekChoice(string Label, DateTime From, DateTime To)
    {
        /// <summary>
        /// The combo displays the label through this override.
        /// </summary>
        public override string ToString() => Label;
    }
}
