/*
 * Builds an admin login-history report from a username combo, a search box and the base page's
 * grid. StartAsync seeds the combo with "All Users", then adds the fetched users. ViewAsync loads
 * rows once per View, from sample data in Preview or otherwise from the last-30-days endpoint,
 * optionally narrowed by user id, and stores them in _loaded. ApplyFilter then narrows those rows
 * by the search text without another request, and Fill paints them. ClearFilters resets this
 * state, so the next search keystroke loads again.
 */
using RensaVio.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;

namespace RensaVio.Forms;

/// <summary>
/// Reports &gt; Login History – admin login-history report (username filter,
/// search box and a sortable grid), built in code instead of the designer.
///
/// The server's login-history report returns every login within a date window,
/// so the search works client-side over the loaded rows.
/// </summary>
public sealed class LoginHistoryPage : ReportPageBase
{
    /// <summary>
    /// Editable, so ViewAsync also accepts a typed name that matches an item's label when nothing
    /// is selected.
    /// </summary>
    private readonly ComboBox _user = MakeCombo(editable: true);
    private readonly TextBox _search = new() { BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// Id 0 marks "All Users"; ViewAsync sends user_id only when the choice's Id is above 0.
    /// </summary>
    private readonly UserOption _all = new(0, "All Users");

    /// <summary>
    /// Rows from the last response; _loadedOnce tells "never loaded" apart from "loaded but empty".
    /// </summary>
    private List<LoginRow> _loaded = new();
    private bool _loadedOnce;

    protected override string ReportTitle => "Login History";

    /// <summary>
    /// Column order must match the order of values Fill passes to Grid.Rows.Add; Fill styles column
    /// index 2, Login Type, for failed logins.
    /// </summary>
    protected override (string, float, int)[] ColumnDefs => new (string, float, int)[]
    {
        ("Username",           13, 100),
        ("User Type",           9,  82),
        ("Login Type",          9,  82),
        ("Login Time",         19, 150),
        ("Logout Time",        11, 100),
        ("LastAppAccessTime",  16, 140),
        ("IP Address",         12, 112),
        ("Device ID",          14, 112),
    };

    public LoginHistoryPage(ApiClient api, Session session) : base(api, session)
    {
        AddField("Username :", _user);
        AddField("Search :", _search);
        Build();

        _search.TextChanged += async (_, _) => await OnSearchChangedAsync();
        // Enter is swallowed here because filtering already runs on every TextChanged.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.SuppressKeyPress = true; };

        // Only View loads the database, so pick the User and press Enter.
        _user.SelectionChangeCommitted += async (_, _) => await ViewAsync();
        _user.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;                        // no ding
            await ViewAsync();
        };
    }

    protected override async Task StartAsync()
    {
        // Seeding first keeps one entry in the combo even if the user fetch fails.
        SetItems(_user, new[] { _all });              // no report until it has been viewed
        try
        {
            AddUsers(await FetchUsersAsync());
            if (Preview) await ViewAsync();
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
    }

    // ----- people ------------------------------------------------------------

    /// <summary>All Users first, then the people, with whatever is picked kept.</summary>
    private void AddUsers(IEnumerable<UserOption> users)
    {
        var previous = _user.SelectedItem as UserOption;
        SetItems(_user, new[] { _all }.Concat(users).ToList(), previous);
    }

    /// <summary>Fallback for an old server that delivers users only alongside rows.</summary>
    private void EnsureUsers(LoginHistoryData data)
    {
        // More than one item means real users exist beside the "All Users" entry.
        if (_user.Items.Count > 1) return;            // already have real users
        // Without a user list, users come from the rows: ids 5, 5, 7 give two options labelled
        // from each group's first row, sorted by label; rows with id 0 or below are skipped.
        var users = data.Users.Count > 0
            ? data.Users                              // ...which only comes with rows
            : data.Rows.Where(r => r.UserId > 0)
                       .GroupBy(r => r.UserId)
                       .Select(g => new UserOption(g.Key, g.First().Username))
                       .OrderBy(u => u.Label, StringComparer.OrdinalIgnoreCase)
                       .ToList();
        AddUsers(users);
    }

    private async Task OnSearchChangedAsync()
    {
        // The very first keystroke triggers the load; otherwise filter the
        // already-loaded rows locally.
        if (_search.Text.Trim().Length > 0 && !_loadedOnce && !Busy)
        {
            await ViewAsync();
            return;
        }
        ApplyFilter();
    }

    // ----- report ------------------------------------------------------------

    protected override async Task ViewAsync()
    {
        // Guards against overlapping loads from Enter, a combo commit and search typing.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…", false);
        try
        {
            LoginHistoryData data;
            if (Preview)
            {
                data = LoginHistoryData.Sample();
            }
            else
            {
                // A typed name matches an item's label case-insensitively; with no match the
                // choice is null and all users are requested.
                var choice = _user.SelectedItem as UserOption
                    ?? _user.Items.Cast<UserOption>().FirstOrDefault(
                           o => o.Label.Equals(_user.Text.Trim(), StringComparison.OrdinalIgnoreCase));

                var url = "api/admin/login-history?period=" + Uri.EscapeDataString("Last 30 Days");
                // For example, Id 12 yields
                // "api/admin/login-history?period=Last%2030%20Days&user_id=12".
                if (choice is { Id: > 0 }) url += "&user_id=" + choice.Id;

                using var doc = await Api.GetJsonAsync(url);
                data = LoginHistoryData.Parse(doc.RootElement);
            }
            // The page may close during the await, so nothing touches controls after that.
            if (IsDisposed) return;

            EnsureUsers(data);
            _loaded = data.Rows;
            _loadedOnce = true;
            ApplyFilter();
        }
        catch (Exception ex) when (IsNetworkError(ex)) { Grid.Rows.Clear(); SetStatus(ErrorText(ex), true); }
        finally { if (!IsDisposed) { Busy = false; ViewButton.Enabled = true; } }
    }

    /// <summary>Everything is already loaded, so the search filters client side.</summary>
    private void ApplyFilter()
    {
        if (!_loadedOnce) return;                    // nothing to show until View loads

        var word = _search.Text.Trim();
        // An empty search shows the loaded list itself without copying it.
        var shown = word.Length == 0
            ? _loaded
            : _loaded.Where(r => r.Username.Contains(word, StringComparison.OrdinalIgnoreCase)
                              || r.IpAddress.Contains(word, StringComparison.OrdinalIgnoreCase)
                              || r.DeviceId.Contains(word, StringComparison.OrdinalIgnoreCase)).ToList();

        Fill(shown);
        // For example, 3 matches out of 40 rows shows "3 of 40 record(s)".
        SetStatus(word.Length == 0
            ? $"{_loaded.Count} record(s)  ·  last 30 days"
            : $"{shown.Count} of {_loaded.Count} record(s)  ·  last 30 days", false);
    }

    private void Fill(IReadOnlyList<LoginRow> rows)
    {
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            // Rows.Add returns the new row's index, which is used to style that row.
            var i = Grid.Rows.Add(
                r.Username, r.UserType, r.LoginType,
                r.LoginTime?.ToString("dd/MM/yyyy hh:mm:ss tt") ?? "—",
                r.LogoutTime, r.LastAppAccess, r.IpAddress, r.DeviceId);

            // Failed attempts are drawn red, with a tooltip on the Login Type cell.
            if (!r.Success)
            {
                Grid.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(200, 40, 40);
                Grid.Rows[i].Cells[2].ToolTipText = "Failed login attempt";
            }
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
    }

    protected override void ClearFilters()
    {
        if (_user.Items.Count > 0) _user.SelectedIndex = 0;
        _loaded = new List<LoginRow>();
        // Clearing this flag lets the next non-empty search keystroke trigger a fresh load.
        _loadedOnce = false;
        _search.Clear();
        Grid.Rows.Clear();
        SetStatus("", false);
    }

    /// <summary>
    /// Setting Text raises TextChanged, so this runs the same search or first load as typing.
    /// </summary>
    public void PreviewSearch(string text) => _search.Text = text;

    protected override void SelfTestExtras(string folder)
    {
        // Writes one combo label per line, "All Users" included.
        File.WriteAllLines(Path.Combine(folder, "users.txt"),
            _user.Items.Cast<UserOption>().Select(u => u.Label));
    }
}
