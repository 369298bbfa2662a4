/*
 * Lists the users whose chosen status flag is on or off by filtering a snapshot held in _all, not
 * by asking the server on each search. StartAsync loads that snapshot and refills the username
 * combo. ViewAsync reloads it when it is empty, filters it by status type, On/Off and username,
 * and fills the grid. Each row carries a Pick tag with its tick state, which the cell click, the
 * header click and PaintCheck share with _headChecked to toggle and draw the first column.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// StatusWise Users: filter by status type (Bet / Close Only / Margin Square Off /
/// Account) plus Username / Exchange / On-Off, and return the users that hold the state (On)
/// or do not hold it (Off). Columns: ☐, User, User Type, Parent User, Status.
///
/// The report is built on the device: one call to api/admin/reports/user-list?scope=all loads
/// every user, then the current selection filters that snapshot.
/// The per-row ☐ is local state only (it drives the header check).
/// </summary>
public sealed class StatusWiseUsersPage : ReportPageBase
{
    /// <summary>
    /// True when the header box is drawn checked; updated on each click and reset whenever the grid
    /// is rebuilt or cleared.
    /// </summary>
    private bool _headChecked;

    protected override string ReportTitle => "StatusWise Users";

    /// <summary>
    /// Column 0 is the narrow checkbox column with an empty header, which PaintCheck draws and the
    /// click handlers target by index 0.
    /// </summary>
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs =>
    [
        ("", 2f, 36),
        ("User", 18f, 140),
        ("User Type", 12f, 110),
        ("Parent User", 18f, 140),
        ("Status", 8f, 80)
    ];

    private readonly ComboBox _type = MakeCombo(editable: false);
    private readonly ComboBox _user = MakeCombo(editable: false);
    private readonly ComboBox _exchange = MakeCombo(editable: false);
    private readonly ComboBox _on = MakeCombo(editable: false);
    /// <summary>
    /// Empty until StartAsync succeeds, which ViewAsync treats as the cue to load.
    /// </summary>
    private List<UserListRow> _all = new();

    public StatusWiseUsersPage(ApiClient api, Session session)
        : base(api, session)
    {
        AddField("Status Type :", _type);
        AddField("Username :", _user);
        AddField("Exchange :", _exchange);
        AddField("Status :", _on);
        Build();
        ViewButton.Text = "Search";
        // Index 0 is a placeholder that ViewAsync refuses to search with, and indexes 1 to 4 map
        // to user flags in Flag.
        SetItems(_type, new[] { "Select Type", "Bet", "Close Only", "Margin Square Off", "Account" }, null);
        SetItems(_user, new[] { "All Admin / Master" }, null);
        SetItems(_exchange, RejectionData.KnownExchanges.Prepend("Any Exchange").ToArray(), null);
        // Index 1 means Off; any other index, including none selected, counts as On in ViewAsync.
        SetItems(_on, new[] { "On", "Off" }, null);
        Grid.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        Grid.CellPainting += PaintCheck;
        Grid.CellClick += (_, e) =>
        {
            // Ignores header clicks (RowIndex -1), other columns and rows without a Pick.
            if (e.ColumnIndex != 0 || e.RowIndex < 0 || Grid.Rows[e.RowIndex].Tag is not Pick p)
            {
                return;
            }
            p.Checked = !p.Checked;
            // The header counts as checked only when every row is, so unticking one row also
            // unticks the header.
            _headChecked = Grid.Rows.Cast<DataGridViewRow>().All(r => r.Tag is Pick q && q.Checked);
            Grid.InvalidateColumn(0);
        };
        Grid.ColumnHeaderMouseClick += (_, e) =>
        {
            // With no rows a header click does nothing, so the header cannot show checked over an
            // empty grid.
            if (e.ColumnIndex != 0 || Grid.Rows.Count == 0)
            {
                return;
            }
            _headChecked = !_headChecked;
            foreach (DataGridViewRow row in Grid.Rows)
            {
                if (row.Tag is Pick p)
                {
                    p.Checked = _headChecked;
                }
            }
            Grid.InvalidateColumn(0);
        };
        SetRecords(0);
    }

    protected override async Task StartAsync()
    {
        // Reloading the user list keeps the current username choice.
        try
        {
            // Preview mode uses sample users without making a request.
            _all = Preview ? UserListData.Sample() : await FetchAsync();
            // The page may have closed while the fetch was awaited, and the combo must not be
            // touched then.
            if (IsDisposed)
            {
                return;
            }
            // Remembered before the list is replaced so the same username stays selected after a
            // reload.
            var keep = _user.SelectedItem as string;
            // Blank names are dropped, names differing only in case collapse to one, and the rest
            // are sorted case-insensitively.
            var names = _all.Select(r => r.Username)
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
            SetItems(_user, new[] { "All Admin / Master" }.Concat(names), keep ?? "All Admin / Master");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // If the fetch fails, _all keeps its previous contents because the assignment never
            // runs.
            SetStatus(ErrorText(ex), true);
        }
    }

    protected override async Task ViewAsync()
    {
        if (Busy)
        {
            return;
        }
        // An empty snapshot triggers one reload first; if that fails, _all stays empty and the
        // search below finds no rows.
        if (_all.Count == 0 && !Preview)
        {
            await StartAsync();
        }
        // Index 0 is the placeholder and -1 means nothing chosen; both stop the search.
        if (_type.SelectedIndex <= 0)
        {
            Grid.Rows.Clear();
            SetRecords(0);
            SetStatus("Select a status type.");
            return;
        }
        var wantOn = _on.SelectedIndex != 1;
        var master = _user.SelectedIndex > 0 ? _user.SelectedItem as string : null;
        // A user matches when its flag equals the On/Off choice and, if a username is chosen, it
        // is that user or a user whose Parent is that name. For example, Bet with Off lists every
        // user whose Bet is false.
        var rows = _all.Where(r => Flag(r) == wantOn
                && (master == null
                    || r.Username.Equals(master, StringComparison.OrdinalIgnoreCase)
                    || r.Parent.Equals(master, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        _headChecked = false;
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            // Every listed user has the same flag state, so the Status text comes from wantOn.
            var i = Grid.Rows.Add("", r.Username, r.TypeLabel, r.Parent, wantOn ? "On" : "Off");
            // A new Pick for each row means ticks never carry over from one search to the next.
            Grid.Rows[i].Tag = new Pick();
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
        SetRecords(rows.Count);
        // Exchange-wise settings are not stored on this backend, so the exchange choice cannot
        // narrow the rows (there is no per-exchange status column to read).
        SetStatus(_exchange.SelectedIndex > 0 ? "Exchange-wise status is not stored, so this list is for every exchange." : "");
    }

    protected override void ClearFilters()
    {
        _type.SelectedIndex = 0;
        _user.SelectedIndex = 0;
        _exchange.SelectedIndex = 0;
        _on.SelectedIndex = 0;
        _headChecked = false;
        Grid.Rows.Clear();
        SetRecords(0);
        SetStatus("");
    }

    /// <summary>
    /// Maps the status type index to the user's flag; index 0 or -1 gives false, though ViewAsync
    /// returns before filtering in that case.
    /// </summary>
    private bool Flag(UserListRow r) => _type.SelectedIndex switch
    {
        1 => r.Bet,
        2 => r.CloseOnly,
        3 => r.MarginSquareOff,
        4 => r.Active,
        _ => false
    };

    private async Task<List<UserListRow>> FetchAsync()
    {
        using var doc = await Api.GetJsonAsync("api/admin/reports/user-list?scope=all");
        return UserListData.Parse(doc.RootElement);
    }

    private void PaintCheck(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.ColumnIndex != 0 || e.Graphics is null)
        {
            return;
        }
        e.PaintBackground(e.CellBounds, true);
        // Row -1 is the header, drawn from _headChecked; other rows draw their own Pick state.
        var on = e.RowIndex >= 0 ? Grid.Rows[e.RowIndex].Tag is Pick p && p.Checked : _headChecked;
        var box = S(13);
        // Centers the square box in the cell.
        var r = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - box) / 2,
            e.CellBounds.Y + (e.CellBounds.Height - box) / 2, box, box);
        ControlPaint.DrawCheckBox(e.Graphics, r, on
            ? ButtonState.Checked
            : ButtonState.Normal);
        // Marks the cell as handled so the grid's default painting does not draw over the box.
        e.Handled = true;
    }

    /// <summary>
    /// Mutable tick state kept in each row's Tag so clicks can flip it in place.
    /// </summary>
    private sealed class Pick
    {
        public bool Checked { get; set; }
    }
}
