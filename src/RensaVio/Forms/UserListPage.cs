/*
 * Lists users from the admin user-list report in a filterable grid, draws the permission flags as
 * slider switches, and lets a click flip one flag with a PUT. The constructor builds the filters
 * and the header; ViewAsync then loads rows from the server, or sample rows in preview, and keeps
 * them unfiltered in _loaded. Filtered narrows those rows and Fill writes them to the grid,
 * storing each UserListRow in its row's Tag. PaintCell and CellClickedAsync both read that Tag, so
 * a saved flag changes the record and only that one cell is repainted. Busy stops loads and saves
 * from overlapping.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// The User List report: who can see which users, with inline switches for the
/// permission flags.
/// </summary>
public sealed class UserListPage : ReportPageBase
{
    // Columns the switches and links live on.
    const int ColEdit = 0, ColAction = 1, ColUser = 2, ColCredit = 6, ColBalance = 7,
              ColBet = 9, ColClose = 10, ColMargin = 11, ColStatus = 12, ColCreditBased = 13;

    /// <summary>
    /// The item order set on these combos is fixed, because Filtered and ViewAsync read them by
    /// SelectedIndex rather than by text.
    /// </summary>
    readonly ComboBox _scope, _type, _state;
    readonly TextBox _search;
    readonly Button _expiring;
    readonly Panel _head;
    readonly Label _title;
    /// <summary>
    /// Both fonts belong to this page and are disposed by the handler hooked to Disposed at the end
    /// of the constructor.
    /// </summary>
    readonly Font _linkFont = new("Segoe UI", 9F, FontStyle.Underline);
    readonly Font _glyphFont = new("Segoe UI Symbol", 11F, FontStyle.Bold);

    /// <summary>
    /// Upper-cased name shown after "User List :" in the header title.
    /// </summary>
    readonly string _me;
    readonly Session _session;
    /// <summary>
    /// Non-null when the page is opened for one user's downline. The scope filter is then hidden,
    /// the list is limited to the users under that master, and the add icons are hidden.
    /// </summary>
    readonly UserListRow? _masterOf;
    readonly string _masterName;
    /// <summary>
    /// The last unfiltered load, kept so ClearFilters can re-filter without a new request.
    /// </summary>
    List<UserListRow> _loaded = new();
    bool _downlineLoaded;   // the last load was the DOWNLINE scope

    /// <summary>
    /// Called with the page name of the clicked header icon ("Search User" or "Create User"); if it
    /// is unset, the clicks do nothing.
    /// </summary>
    public Action<string>? Navigate { get; set; }

    protected override string ReportTitle => "User List";
    /// <summary>
    /// The order must match the Col constants: index 6 is Credit, 8 is Sharing % and 13 is Credit
    /// Based.
    /// </summary>
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => new[]
    {
        ("Edit", 3F, 44), ("Action", 4F, 54), ("Username", 9F, 110),
        ("Name", 9F, 100), ("Type", 5F, 60), ("Parent", 9F, 100), ("Credit", 6F, 74),
        ("Balance", 6F, 74), ("Sharing %", 6F, 74), ("Bet", 4F, 52),
        ("Close Only", 5F, 76), ("Margin Sq. Off", 6F, 100), ("Status", 4F, 60),
        ("Credit Based", 5F, 92), ("Created Date", 11F, 140), ("Last Login", 11F, 140),
    };

    public UserListPage(ApiClient api, Session session, UserListRow? masterOf = null) : base(api, session)
    {
        _session = session;
        _masterOf = masterOf;
        _masterName = MasterKey(masterOf);
        // Prefers the master key, then SystemId, then Name. For example, with no master and
        // SystemId " ab1 ", the title reads "AB1".
        _me = (_masterName.Length > 0
            ? _masterName
            : !string.IsNullOrWhiteSpace(session.SystemId)
                ? session.SystemId
                : session.Name).Trim().ToUpperInvariant();

        _scope = MakeCombo();
        _type = MakeCombo();
        _state = MakeCombo();
        _search = new TextBox { BorderStyle = BorderStyle.Fixed3D, BackColor = Color.White };
        _expiring = new Button { Text = "Expiring Soon" };

        _head = new Panel { BackColor = Color.White, Height = Dpi.S(30) };
        _title = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.White };

        // In a master view there is no scope choice; ViewAsync always asks for the "all" scope
        // there.
        if (masterOf is null)
            AddField(Lang.Text("Filter Type :"), _scope);
        AddField(Lang.Text("User Type :"), _type);
        AddField(Lang.Text("User Status :"), _state);
        AddField(Lang.Text("Search :"), _search);
        StatusGap = 84;

        // The base layout calls this with a row position and the field's x and width, so the
        // Expiring Soon button lines up with the filter fields.
        ExtraLayout = (y, fx, fw) => _expiring.SetBounds(fx, y, fw, S(30));
        FilterPanel.Controls.Add(_expiring);
        Build();
        ViewButton.Text = Lang.Text("Search");
        StyleGreen(_expiring);
        // The button only reports a status note; it does not filter anything.
        _expiring.Click += (_, _) => SetStatus(Lang.Text("No expiry dates are set for users yet."));

        // Index 1 here (DOWNLINE) is what ViewAsync turns into scope=all.
        SetItems(_scope, new[] { Lang.Text("OWN"), Lang.Text("DOWNLINE") });
        SetItems(_type, new[] { Lang.Text("ALL"), Lang.Text("Client"), Lang.Text("Master") });
        SetItems(_state, new[] { Lang.Text("Active"), Lang.Text("Inactive"), Lang.Text("Banned"), Lang.Text("ALL") });
        if (_masterOf is not null)
        {
            // Index 1 of the type list is Client.
            _type.SelectedIndex = 1; // master list is all clients
            _expiring.Visible = false;
            // The gap shrinks because the Expiring Soon button is hidden in this view.
            StatusGap = 38;
        }

        _search.KeyDown += async (_, e) =>
        {
            // Enter runs a full reload from the server, not just a local re-filter.
            // SuppressKeyPress keeps the keystroke from reaching the text box.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ViewAsync(); }
        };

        BuildHead();
        BuildGridLook();
        SetRecords(0);
        Disposed += (_, _) => { _linkFont.Dispose(); _glyphFont.Dispose(); };
    }

    /// <summary>A flat green look for the report's own buttons. Kept off the shared
    /// Theme so other pages are untouched.</summary>
    static void StyleGreen(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = Color.FromArgb(0, 128, 0);
        b.ForeColor = Color.White;
        b.Font = Theme.Ui(9F, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        // With visual styles off, WinForms uses the BackColor set above instead of the themed
        // button face.
        b.UseVisualStyleBackColor = false;
    }

    // --- the top rule --------------------------------------------------------

    /// <summary>The "User List : …" title with Search User and Create User at the
    /// right. The add icons are hidden when this page opens inside a master's own
    /// list - creating a user inside themselves is nonsense.</summary>
    void BuildHead()
    {
        _title.Font = Theme.Ui(8.5F, FontStyle.Bold);
        _title.Text = "User List :   " + _me;
        _title.SetBounds(S(8), 0, S(400), S(30));

        var find = IconBox(IconKind.UserSearch, "Search User", "Search User");
        var add = IconBox(IconKind.UserStar, "Create User", "Create User");
        // Pins both icons to the header's right edge; at a scale of 1 and a width of 800, Create
        // User sits at x=766 and Search User at x=734. Place runs again on every Resize.
        void Place()
        {
            add.SetBounds(_head.Width - S(34), S(3), S(26), S(26));
            find.SetBounds(_head.Width - S(66), S(3), S(26), S(26));
        }
        _head.Controls.AddRange([_title, find, add]);
        _head.Resize += (_, _) => Place();
        Place();
        if (_masterOf is not null) { find.Visible = false; add.Visible = false; }

        _head.Dock = DockStyle.Top;
        Controls.Add(_head);
        // The z-order index decides how the header docks relative to the page's other top-docked
        // controls.
        Controls.SetChildIndex(_head, 1);
    }

    /// <summary>
    /// Returns the upper-cased name that identifies a master. A master row, or a row with a blank
    /// Parent, gives its own username; a client gives its parent, so a client with Parent "m2"
    /// yields "M2". A null row gives "".
    /// </summary>
    static string MasterKey(UserListRow? user)
    {
        if (user is null) return "";
        return user.IsMaster || string.IsNullOrWhiteSpace(user.Parent)
            ? user.Username.ToUpperInvariant()
            : user.Parent.ToUpperInvariant();
    }

    /// <summary>
    /// The tip and the navigation target are passed separately, though both call sites use the same
    /// text.
    /// </summary>
    PictureBox IconBox(IconKind kind, string tip, string page)
    {
        var box = new PictureBox
        {
            Image = Icons.Make(kind, S(24)),
            SizeMode = PictureBoxSizeMode.Zoom,
            Cursor = Cursors.Hand,
            BackColor = Color.White,
        };
        box.Click += (_, _) => Navigate?.Invoke(page);
        Tips.SetToolTip(box, tip);
        return box;
    }

    // --- the grid's look -----------------------------------------------------

    /// <summary>Black text and grey selection, underlined links on the user name and
    /// the two figures, and a switch for every flag. The three figures head their
    /// columns to the right; Edit and Action stay left.</summary>
    void BuildGridLook()
    {
        Grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(200, 200, 200);
        Grid.DefaultCellStyle.SelectionForeColor = Color.Black;
        Grid.DefaultCellStyle.ForeColor = Color.Black;
        Grid.RowTemplate.Height = S(26);

        // ColBet - 1 is column 8, Sharing %, so all three numeric columns are right-aligned.
        foreach (var col in new[] { ColCredit, ColBalance, ColBet - 1 })
        {
            Grid.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Grid.Columns[col].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        foreach (var col in new[] { ColEdit, ColAction })
        {
            Grid.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            Grid.Columns[col].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
        }

        Grid.CellPainting += PaintCell;
        Grid.CellClick += async (_, e) => await CellClickedAsync(e);
        // The hand cursor also appears over Credit Based, even though clicking it only shows a
        // note.
        Grid.CellMouseMove += (_, e) =>
        {
            var link = e.RowIndex >= 0 && (IsSwitch(e.ColumnIndex)
                || e.ColumnIndex is ColEdit or ColAction or ColUser or ColCredit or ColBalance);
            Grid.Cursor = link ? Cursors.Hand : Cursors.Default;
        };
    }

    /// <summary>
    /// Credit Based counts as a switch for cursor and painting, but CellClickedAsync handles it
    /// before any flag is sent.
    /// </summary>
    static bool IsSwitch(int col) => col is ColBet or ColClose or ColMargin or ColStatus or ColCreditBased;

    /// <summary>Draws a slider switch - a pill with a knob at the on or off end - for
    /// each flag, and a pencil / three dots for Edit and Action.</summary>
    void PaintCell(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Header cells (row -1) fall through to the default painting.
        if (e.RowIndex < 0 || e.Graphics is null) return;

        if (e.ColumnIndex is ColEdit or ColAction)
        {
            // Passing true paints the selection colour too, so a selected row stays grey under the
            // glyphs.
            e.PaintBackground(e.CellBounds, true);
            var ink = Color.FromArgb(20, 40, 90);
            if (e.ColumnIndex == ColEdit)
                TextRenderer.DrawText(e.Graphics, "✎", _glyphFont, e.CellBounds, ink,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            else
            {
                // The "more actions" mark: three dots.
                using var brush = new SolidBrush(ink);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The three dots are centred on the cell, gap apart; at a scale of 1 each has
                // radius 2 and they sit at cx-7, cx and cx+7.
                var cx = e.CellBounds.X + e.CellBounds.Width / 2F;
                var cy = e.CellBounds.Y + e.CellBounds.Height / 2F;
                float r = S(2);
                float gap = S(7);
                for (var i = -1; i <= 1; i++)
                    e.Graphics.FillEllipse(brush, cx + i * gap - r, cy - r, r * 2, r * 2);
            }
            e.Handled = true;
            return;
        }
        // Other columns keep normal text painting; the switch columns hold "On"/"Off" text, which
        // is painted over here.
        if (!IsSwitch(e.ColumnIndex)) return;
        if (Grid.Rows[e.RowIndex].Tag is not UserListRow row) return;

        e.PaintBackground(e.CellBounds, true);
        // Credit Based falls to the default arm, so it is always drawn off, in the dimmed colours.
        var on = e.ColumnIndex switch
        {
            ColBet => row.Bet,
            ColClose => row.CloseOnly,
            ColMargin => row.MarginSquareOff,
            ColStatus => row.Active,
            _ => false,
        };
        DrawSwitch(e.Graphics, e.CellBounds, on, dim: e.ColumnIndex == ColCreditBased);
        e.Handled = true;
    }

    /// <summary>
    /// The knob (18) is larger than the pill (34 by 12) and sticks out 2 past the pill's end and 3
    /// above and below it. For a cell 100 wide at x=0, the pill spans 33–67; an on knob spans 51–69
    /// and an off knob 31–49.
    /// </summary>
    static void DrawSwitch(Graphics g, Rectangle cell, bool on, bool dim)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var w = S(34);
        var h = S(12);
        var knob = S(18);
        var x = cell.X + (cell.Width - w) / 2F;
        var y = cell.Y + (cell.Height - h) / 2F;

        using var pill = new System.Drawing.Drawing2D.GraphicsPath();
        // Two half circles of diameter h form the rounded ends; CloseFigure joins them with
        // straight edges.
        pill.AddArc(x, y, h, h, 90, 180);
        pill.AddArc(x + w - h, y, h, h, 270, 180);
        pill.CloseFigure();
        using (var track = new SolidBrush(on ? Color.FromArgb(70, 108, 138)
                   : dim ? Color.FromArgb(150, 154, 160) : Color.FromArgb(205, 208, 213)))
            g.FillPath(track, pill);

        var kx = on ? x + w - knob + S(2) : x - S(2);
        var ky = y + h / 2F - knob / 2F;
        using var knobBrush = new SolidBrush(on ? Color.FromArgb(0, 52, 92)
            : dim ? Color.FromArgb(70, 70, 74) : Color.White);
        using var edge = new Pen(Color.FromArgb(190, 193, 198));
        g.FillEllipse(knobBrush, kx, ky, knob, knob);
        // Only the white off knob gets an outline, so it stands out against the light track.
        if (!on && !dim) g.DrawEllipse(edge, kx, ky, knob, knob);
    }

    // --- loading -------------------------------------------------------------

    protected override async Task StartAsync()
    {
        if (Preview) { await ViewAsync(); return; }
        await ViewAsync();
    }

    protected override async Task ViewAsync()
    {
        // Busy is shared with the flag saves in CellClickedAsync, so a reload and a save never run
        // at the same time.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…");
        try
        {
            List<UserListRow> all;
            if (Preview)
            {
                await Task.Delay(100);
                all = UserListData.Sample();
            }
            else
            {
                // A master view and the DOWNLINE choice both fetch "all"; the master view then
                // narrows the rows itself in UnderMaster.
                var scope = _masterOf is not null || _scope.SelectedIndex == 1 ? "all" : "own";
                using var doc = await Api.GetJsonAsync($"api/admin/reports/user-list?scope={scope}");
                // Parsing happens inside the using block, before the JSON document is disposed.
                all = UserListData.Parse(doc.RootElement);
                // A master view fetches "all" but is not counted as a downline load, so
                // ClearFilters re-filters it locally. Preview loads leave the flag as it was.
                _downlineLoaded = _masterOf is null && scope == "all";
            }
            // The page may have closed during the await; returning here keeps the code from
            // touching disposed controls.
            if (IsDisposed) return;

            _loaded = all;
            var rows = Filtered(all);
            Fill(rows);
            SetRecords(rows.Count);
            SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            Grid.Rows.Clear();
            SetRecords(0);
            SetStatus(ErrorText(ex), error: true);
        }
        finally
        {
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    /// <summary>The dropdowns and the search box, applied to whatever is loaded.</summary>
    List<UserListRow> Filtered(IEnumerable<UserListRow> all)
    {
        // For example, type 1, state 0 and search "ab" keep a non-master row with Status "active"
        // whose Username or Name contains "ab" in any case. Status is compared exactly against
        // lower-case words.
        var type = _type.SelectedIndex; // 0 ALL, 1 Client, 2 Master
        var state = _state.SelectedIndex; // 0 Active, 1 Inactive, 2 Banned, 3 ALL
        var q = _search.Text.Trim();
        return all.Where(r => UnderMaster(r)
                              && (type == 0 || type == 1 && !r.IsMaster || type == 2 && r.IsMaster)
                              && (state == 3
                                  || state == 0 && r.Status == "active"
                                  || state == 1 && r.Status == "inactive"
                                  || state == 2 && r.Status == "banned")
                              && (q.Length == 0 || r.Username.Contains(q, StringComparison.OrdinalIgnoreCase)
                                  || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
                  .ToList();
    }

    /// <summary>When the report opens inside a master, only the users directly under
    /// them are listed; the master's own row is left out.</summary>
    bool UnderMaster(UserListRow r)
    {
        // Users count as under the master when their Parent equals the master key or, if it is
        // non-empty, the master row's Name.
        if (_masterOf is null) return true;
        if (r.Id == _masterOf.Id) return false;
        return r.Parent.Equals(_masterName, StringComparison.OrdinalIgnoreCase)
               || _masterOf.Name.Length > 0 && r.Parent.Equals(_masterOf.Name, StringComparison.OrdinalIgnoreCase);
    }

    void Fill(IReadOnlyList<UserListRow> rows)
    {
        // Layout is suspended while the rows are rebuilt and resumed once all are added.
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            // Edit and Action are left blank because PaintCell draws them. Numbers use the
            // invariant culture: Credit 12.5 shows "12.5", Balance 12.5 shows "12.50", and PlShare
            // 25 shows "25.00%". Missing dates show as "".
            var i = Grid.Rows.Add("", "", r.Username, r.Name, r.TypeLabel, r.Parent,
                r.Credit.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                r.Balance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                r.PlShare.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%",
                r.Bet ? "On" : "Off",
                r.CloseOnly ? "On" : "Off",
                r.MarginSquareOff ? "On" : "Off",
                r.Active ? "On" : "Off",
                "Off",
                r.Created?.ToString("dd-MM-yyyy hh:mm tt", Draw.In) ?? "",
                r.LastLogin?.ToString("dd-MM-yyyy hh:mm tt", Draw.In) ?? "");
            var row = Grid.Rows[i];
            // PaintCell and CellClickedAsync both rely on this Tag; a row without it gets no
            // switch and ignores clicks.
            row.Tag = r;
            foreach (var link in new[] { ColUser, ColCredit, ColBalance })
                row.Cells[link].Style.Font = _linkFont;
        }
        // Clears any selection so that no row starts out highlighted.
        Grid.ClearSelection();
        Grid.ResumeLayout();
    }

    protected override void ClearFilters()
    {
        _scope.SelectedIndex = 0;
        _type.SelectedIndex = 0;
        _state.SelectedIndex = 0;
        _search.Clear();
        // The OWN scope needs rows that a downline load did not bring, so this fetches again
        // without waiting; otherwise the kept rows are filtered locally.
        if (_downlineLoaded) { _ = ViewAsync(); return; }   // back to the own scope's rows
        var rows = Filtered(_loaded);
        Fill(rows);
        SetRecords(rows.Count);
        SetStatus("");
    }

    /// <summary>A click on a switch flips it and sends the single flag. Click the user
    /// name to open the user's details; Edit, Action and the two figures only show a
    /// note for now.</summary>
    async Task CellClickedAsync(DataGridViewCellEventArgs e)
    {
        // Header clicks and untagged rows are ignored.
        if (e.RowIndex < 0 || Grid.Rows[e.RowIndex].Tag is not UserListRow row) return;

        if (e.ColumnIndex == ColCreditBased)
        {
            SetStatus("Credit Based is not available yet.");
            return;
        }
        if (!IsSwitch(e.ColumnIndex))
        {
            if (e.ColumnIndex == ColUser)
            {
                // Opens as a modal dialog over this form and is disposed once it closes.
                using var details = new UserDetailsForm(Api, _session, row);
                details.ShowDialog(FindForm());
            }
            else if (e.ColumnIndex is ColEdit or ColAction or ColCredit or ColBalance)
                SetStatus("This option comes with the next screens.");
            return;
        }
        // This check comes after the non-switch branches, so the name link and the notes still
        // work while a load or save is running.
        if (Busy) return;

        // Builds the field name, the new state and the JSON value. Status is sent as a word rather
        // than a bool: an active row that is clicked gives now=false and "inactive". ColStatus is
        // the only column that reaches the default arm.
        var (flag, now, value) = e.ColumnIndex switch
        {
            ColBet => ("bet_enabled", !row.Bet, (object)!row.Bet),
            ColClose => ("close_only", !row.CloseOnly, (object)!row.CloseOnly),
            ColMargin => ("margin_square_off", !row.MarginSquareOff, (object)!row.MarginSquareOff),
            _ => ("status", !row.Active, (object)(!row.Active ? "active" : "inactive")),
        };

        // Switching status off for a master takes everyone they own with it on the
        // server; that's reason enough to ask first.
        if (e.ColumnIndex == ColStatus && !now)
        {
            // Defaulting to Button2 makes Enter answer No.
            var who = row.IsMaster ? $"{row.Username} and everyone under it" : row.Username;
            if (MessageBox.Show(FindForm(),
                    $"Switch off {who}?\r\nThey will be logged out.", "Status",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
                return;
        }

        // Busy is set only after the confirmation, so cancelling leaves nothing locked.
        Busy = true;
        SetStatus("Saving…");
        try
        {
            if (Preview)
                await Task.Delay(100);
            else
            {
                // The body holds the single flag, e.g. {"bet_enabled": true}; the response is
                // disposed without being read.
                using var _ = await Api.PutJsonAsync($"api/user/{row.Id}", new Dictionary<string, object?> { [flag] = value });
            }
            // The record changes only after the PUT returns, so a network failure leaves the
            // switch showing its old state.
            switch (e.ColumnIndex)
            {
                case ColBet: row.Bet = now; break;
                case ColClose: row.CloseOnly = now; break;
                case ColMargin: row.MarginSquareOff = now; break;
                default: row.Status = now ? "active" : "inactive"; break;
            }
            // Repaint this cell only, not the table: the new state shows at once and the
            // rows don't shift under the pointer - which stole the next click - like a
            // refresh did.
            Grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = now ? "On" : "Off";
            Grid.InvalidateCell(e.ColumnIndex, e.RowIndex);
            SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // The record and the cell are left untouched, so the switch still shows the state
            // before the click.
            SetStatus(ErrorText(ex), error: true);
        }
        finally
        {
            Busy = false;
        }
    }
}
