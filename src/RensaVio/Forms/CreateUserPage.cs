/*
 * Builds a scrollable, in-panel form that creates a Client or Master user and sends it as one JSON
 * body. The constructor creates the controls, BuildControls and BuildGrid set them up once, and
 * LayoutForm places them with a running y cursor. That layout shows the exchange grid for clients,
 * and the sharing boxes and exchange switches for masters, and it reruns whenever the type
 * changes. On first show StartAsync loads either the master list (super-admins) or the viewer's
 * own limits, which feed the upline notes and the caps checked at save time. SaveAsync validates
 * in a fixed order, builds the request from the current controls and, on success, clears the form
 * through ResetForm; a preview session token replaces each network call with a short delay.
 */
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// In-panel &quot;Create User&quot; for the Client Management list, drawn inside the dashboard's
/// content area, following the classic BraraVan layout:
/// type -> server -> user details (2-column) -> partnership sharing (masters only) -> exchanges ->
/// high/low limits -> password options, footer Save / Cancel.
/// <para>
/// Every role creates users through <c>POST api/user/create</c>; super-admins pick the master the
/// new user belongs to, admins and managers create under themselves.
/// </para>
/// </summary>
public sealed class CreateUserPage : Panel
{
    private static readonly Color Grey = Color.FromArgb(221, 221, 221);
    private static readonly Color TitleBlue = Color.FromArgb(0, 120, 215);
    private static readonly Color SaveGreen = Color.FromArgb(76, 140, 20);
    private static readonly Color CancelDark = Color.FromArgb(62, 58, 52);
    /// <summary>
    /// Both switch lists are built from the same exchange list: Exchanges drives the grid rows and
    /// the master exchange switches, and HighLow drives the high/low switch row.
    /// </summary>
    private static readonly string[] Exchanges = RejectionData.KnownExchanges;
    private static readonly string[] HighLow = RejectionData.KnownExchanges;
    private readonly ApiClient _api;
    private readonly Session _session;
    private readonly bool _preview;
    private readonly bool _isSuperAdmin;

    /// <summary>
    /// _host is docked left at a fixed width and holds the title bar and _scroll; every form
    /// control lives inside _scroll, so scrolling moves the whole form under the title.
    /// </summary>
    private readonly Panel _host, _scroll;
    private readonly CheckBox _createFor;
    private readonly ComboBox _master, _type, _server;
    private readonly Label _serverLabel;
    private readonly ToggleSwitch _addMaster;
    private readonly Label _addMasterLabel;
    private readonly Label _headDetails;
    private readonly TextBox _name, _username, _password, _retype, _mobile, _city, _credit, _remark;
    /// <summary>
    /// Label/box pairs in display order; LayoutForm places them two per row, so the list must keep
    /// an even count or the i + 1 index runs past the end.
    /// </summary>
    private readonly List<(Label label, TextBox box)> _fields = [];
    private readonly Label _headSharing, _plLabel, _brkLabel;
    private readonly TextBox _plShare, _brkShare;
    private readonly Label _plNote, _brkNote;
    private readonly Label _headExchange;
    private readonly DataGridView _grid;
    /// <summary>
    /// Backing state for the painted select-all checkbox in the grid's first column header; it has
    /// no control of its own and is kept in sync by the grid events in BuildGrid.
    /// </summary>
    private bool _allChecked;
    private readonly List<(ToggleSwitch sw, Label label)> _exSwitches = [];
    private readonly Label _headHighLow;
    private readonly List<(ToggleSwitch sw, Label label)> _hlSwitches = [];
    private readonly CheckBox _changePw;
    private readonly ToggleSwitch _autoSquare;
    private readonly Label _autoSquareLabel;
    private readonly Button _save, _cancel;
    private readonly Label _status;
    /// <summary>
    /// Assigned in BuildControls from the "Select Type" label created inline there, because no
    /// field holds that label until then.
    /// </summary>
    private Label _typeLabel = null!;

    /// <summary>
    /// Filled only for super-admins by StartAsync; until then the master box holds just its
    /// placeholder.
    /// </summary>
    private List<MasterOption> _masters = [];
    /// <summary>
    /// Default limits used before StartAsync succeeds, or for good if it fails: a P&amp;L cap of
    /// 100, with brokerage sharing and credit at 0.
    /// </summary>
    private ViewerLimits _viewer = new(100, 0, 0);
    /// <summary>
    /// _started makes StartAsync run once per page; _busy blocks a second SaveAsync while one is in
    /// flight.
    /// </summary>
    private bool _started, _busy;

    /// <summary>
    /// Index 1 is "Master" in the type combo, as filled in BuildControls; any other index counts as
    /// Client.
    /// </summary>
    private bool IsMaster => _type.SelectedIndex == 1;

    /// <summary>
    /// Shorthand so every pixel figure in this class goes through Dpi.S.
    /// </summary>
    private static int S(int v) => Dpi.S(v);

    /// <summary>
    /// Default group name shown in an exchange's grid row, e.g. "NSE" gives "NSE QTY"; any name not
    /// listed, such as "X", gives "X Default".
    /// </summary>
    private static string GroupFor(string ex) => ex switch
    {
        "OTHERS" => "OTHERS",
        "NSE" => "NSE QTY",
        "MCX" => "MCX Default-LOT-3",
        "SGX" => "SGX Default",
        _ => ex + " Default",
    };

    public CreateUserPage(ApiClient api, Session session)
    {
        _api = api;
        _session = session;
        // Preview mode is keyed only on the token text; it skips every API call in StartAsync and
        // SaveAsync, along with the credit balance check.
        _preview = session.Token == "preview";
        _isSuperAdmin = session.Role == "super_admin";

        // Not a modal dialog — Cancel just reverts the form here.
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = Theme.Ui(9f);

        _host = new Panel
        {
            Dock = DockStyle.Left, BackColor = Grey,
            Width = S(540),
        };
        _scroll = new Panel
        {
            Dock = DockStyle.Fill, BackColor = Grey, AutoScroll = true,
        };
        var title = new Label
        {
            Text = "Create User", Dock = DockStyle.Top, Height = S(24),
            BackColor = TitleBlue, ForeColor = Color.White,
            Font = Theme.Ui(8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(S(6), 0, 0, 0),
        };

        // The Fill panel is added before the Top title, so WinForms docks the title first and the
        // scroll panel takes the space left below it.
        _host.Controls.Add(_scroll);
        _host.Controls.Add(title);
        Controls.Add(_host);

        // --- top block: create-for, master, type, server ---
        _createFor = new CheckBox { Text = "Create Account for User" };
        _master = Combo();
        _type = Combo();
        _server = Combo();
        _serverLabel = Lbl("Server*");
        _addMaster = new ToggleSwitch();
        _addMasterLabel = Lbl("Add Master");

        // --- user details ---
        _headDetails = Head("User Details");
        _name = Txt();
        _username = Txt();
        _password = Txt(secret: true);
        _retype = Txt(secret: true);
        _mobile = Txt();
        _city = Txt();
        _credit = Txt();
        _remark = Txt();

        // --- partnership sharing (masters) ---
        _headSharing = Head("Partnership Share Detail");
        _plLabel = Lbl("Profit & Loss sharing*");
        _brkLabel = Lbl("Brk sharing Amount*");
        _plShare = Txt();
        _brkShare = Txt();
        _plNote = Lbl("");
        _brkNote = Lbl("");

        // --- exchanges ---
        _headExchange = Head("Exchange");
        _grid = new DataGridView();

        // --- high low ---
        _headHighLow = Head("High Low Between Limit");

        // --- password options ---
        _changePw = new CheckBox { Text = "Change Password On First Login", Checked = true };
        _autoSquare = new ToggleSwitch();
        _autoSquareLabel = Lbl("Auto Square Off");

        _save = new Button { Text = "Save" };
        _cancel = new Button { Text = "Cancel" };
        _status = new Label { AutoSize = false, TextAlign = ContentAlignment.TopLeft };

        // Runs before FillMasterBox because that reads _createFor.Checked, and before the event
        // wiring so that setting the initial combo indexes raises no handlers.
        BuildControls();

        FillMasterBox();
        // The master box unlocks only for super-admins with the tick box set; changing the tick
        // also changes ChosenMaster, and through it the P&L cap shown in the notes.
        _createFor.CheckedChanged += (_, _) => { _master.Enabled = _createFor.Checked && _isSuperAdmin; UpdateNotes(); };
        _master.SelectedIndexChanged += (_, _) => UpdateNotes();
        // Switching between Client and Master rebuilds the layout, since the grid, sharing boxes
        // and switches swap visibility.
        _type.SelectedIndexChanged += (_, _) => { LayoutForm(); UpdateNotes(); };
        _plShare.TextChanged += (_, _) => UpdateNotes();
        _brkShare.TextChanged += (_, _) => UpdateNotes();
        _save.Click += async (_, _) => await SaveAsync();
        _cancel.Click += (_, _) => ResetForm();
        // Any resize of the scroll panel lays the form out again; the re-entrancy guard in
        // LayoutForm stops this from looping when SetBounds itself resizes.
        _scroll.Resize += (_, _) => LayoutForm();
        LayoutForm();
        UpdateNotes();

        // Data is fetched the first time the page shows; if the fetch fails the default limits stay.
        VisibleChanged += async (_, _) =>
        {
            // _started is set before the await, so hiding and showing the page again while the
            // fetch is still pending does not start a second fetch.
            if (Visible && !_started) { _started = true; await StartAsync(); }
        };
    }

    /// <summary>
    /// Drop-down list style means the user can only pick an existing item, never type free text.
    /// </summary>
    private static ComboBox Combo() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
        BackColor = Color.White, MaxDropDownItems = 14,
    };

    private static TextBox Txt(bool secret = false) => new()
    {
        BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
        UseSystemPasswordChar = secret,
    };

    /// <summary>
    /// Bottom alignment keeps a label's text against the box placed directly under it.
    /// </summary>
    private static Label Lbl(string text) => new()
    {
        Text = text, AutoSize = false, BackColor = Color.Transparent,
        TextAlign = ContentAlignment.BottomLeft,
    };

    private static Label Head(string text) => new()
    {
        Text = text, AutoSize = false, BackColor = Color.Transparent,
        Font = Theme.Ui(9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
    };

    /// <summary>Build every control once, set its options, and put it under the scroll host.</summary>
    private void BuildControls()
    {
        // A transparent background lets the grey panel show through the two check boxes.
        _createFor.BackColor = Color.Transparent;
        _changePw.BackColor = Color.Transparent;

        _type.Items.AddRange(["Client", "Master"]);
        _type.SelectedIndex = 0;            // "New user's type" defaults to client
        _server.Items.AddRange(["Alpha", "Demo"]);
        _server.SelectedIndex = 0;
        _addMasterLabel.TextAlign = ContentAlignment.MiddleLeft;
        _autoSquareLabel.TextAlign = ContentAlignment.MiddleLeft;
        // The note labels are 20 units high and align top-left, so the "Upline | Our" text sits
        // just under its share box.
        _plNote.TextAlign = _brkNote.TextAlign = ContentAlignment.TopLeft;
        _status.Font = Theme.Ui(8.5f);

        _fields.Add((Lbl("Name*"), _name));
        _fields.Add((Lbl("Username*"), _username));
        _fields.Add((Lbl("Password*"), _password));
        _fields.Add((Lbl("Retype Password*"), _retype));
        _fields.Add((Lbl("Mobile Number"), _mobile));
        _fields.Add((Lbl("City"), _city));
        _fields.Add((Lbl("Credit"), _credit));
        _fields.Add((Lbl("Remark"), _remark));

        _credit.TextAlign = HorizontalAlignment.Right;
        // Starts at 0 so an untouched Credit field passes the whole-number check in SaveAsync.
        _credit.Text = "0";
        _name.MaxLength = 255;
        _username.MaxLength = 40;
        // Caps typing at 10 characters; SaveAsync then requires exactly 10 digits when the field
        // is not empty.
        _mobile.MaxLength = 10;

        // Numeric fields accept only digits and a decimal point when typed.
        foreach (var box in new[] { _plShare, _brkShare, _credit })
            box.KeyPress += (_, e) =>
            {
                // Control characters such as Backspace still pass. This filter acts only on typed
                // keys, so Parse and the credit check in SaveAsync still deal with whatever text
                // ends up in the box.
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.')
                    e.Handled = true;
            };
        _mobile.KeyPress += (_, e) =>
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
        };

        foreach (var g in Exchanges)
            _exSwitches.Add((new ToggleSwitch(), Lbl(g)));

        foreach (var name in HighLow)
            _hlSwitches.Add((new ToggleSwitch(), Lbl(name)));
        // Switch labels sit beside their switches, so they are centred vertically rather than
        // bottom-aligned like the field labels.
        foreach (var (_, label) in _exSwitches.Concat(_hlSwitches))
            label.TextAlign = ContentAlignment.MiddleLeft;

        StyleButton(_save, SaveGreen);
        StyleButton(_cancel, CancelDark);

        BuildGrid();

        List<Control> all =
        [
            _createFor, _master, Lbl("Select Type"), _type, _serverLabel, _server,
            _addMaster, _addMasterLabel, _headDetails,
            _headSharing, _plLabel, _brkLabel, _plShare, _brkShare, _plNote, _brkNote,
            _headExchange, _grid, _headHighLow, _changePw, _autoSquare, _autoSquareLabel,
            _save, _cancel, _status,
        ];
        // The cast depends on "Select Type" staying at index 2 of the list above; reordering the
        // list would bind the wrong control or throw here.
        _typeLabel = (Label)all[2];
        foreach (var (label, box) in _fields) { all.Add(label); all.Add(box); }
        foreach (var (sw, lab) in _exSwitches.Concat(_hlSwitches)) { all.Add(sw); all.Add(lab); }
        foreach (var c in all)
        {
            // Inputs, buttons and the grid keep their own backgrounds; of the rest, only toggle
            // switches are set to transparent, and every other control keeps its current colour.
            if (c is not (Button or TextBox or ComboBox or DataGridView))
                c.BackColor = c is ToggleSwitch ? Color.Transparent : c.BackColor;
            // Every control is added to _scroll once here; LayoutForm later only moves and shows
            // or hides them.
            _scroll.Controls.Add(c);
        }
    }

    private static void StyleButton(Button b, Color color)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        // Hover and pressed colours come from the button's own base colour, so the Save and Cancel
        // buttons each get matching shades.
        b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(color, 0.15f);
        b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(color, 0.1f);
        b.BackColor = color;
        b.ForeColor = Color.White;
        b.Font = Theme.Ui(9f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// Build the exchange grid: light column headers, horizontal cell lines, and a Group column
    /// rendered as a combobox.
    /// </summary>
    private void BuildGrid()
    {
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.AllowUserToResizeColumns = false;
        _grid.RowHeadersVisible = false;
        _grid.MultiSelect = false;
        _grid.BorderStyle = BorderStyle.FixedSingle;
        _grid.BackgroundColor = Color.White;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = Color.FromArgb(232, 234, 238);
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = S(24);
        _grid.RowTemplate.Height = S(24);
        // With scrollbars off, the grid height set below has to fit every row, or the rows past
        // the bottom could not be reached.
        _grid.ScrollBars = ScrollBars.None;
        _grid.Font = Theme.Ui(9f);
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        var header = _grid.ColumnHeadersDefaultCellStyle;
        header.BackColor = Color.FromArgb(238, 243, 248);
        header.ForeColor = Color.Black;
        header.Font = Theme.Ui(8.5f, FontStyle.Bold);
        header.SelectionBackColor = header.BackColor;
        header.SelectionForeColor = header.ForeColor;
        header.Alignment = DataGridViewContentAlignment.MiddleLeft;
        var cell = _grid.DefaultCellStyle;
        // Selection colours match the normal cell colours, so clicking a cell shows no highlight.
        cell.SelectionBackColor = Color.White;
        cell.SelectionForeColor = Color.Black;
        cell.Padding = new Padding(S(3), 0, S(3), 0);

        // Column 0 is the per-row include tick; its header is blank because CellPainting draws a
        // select-all checkbox there instead.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "", Width = S(36), Resizable = DataGridViewTriState.False,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Exchange", Width = S(86), ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "Turnover Brk.", Width = S(98),
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "Symbol Brk.", Width = S(90),
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewComboBoxColumn
        {
            HeaderText = "Group", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable,
        });

        for (var i = 0; i < Exchanges.Length; i++)
        {
            var group = GroupFor(Exchanges[i]);
            // Each row starts excluded, with Turnover Brk. ticked, Symbol Brk. unticked and its
            // default group; ResetForm puts the same first three values back.
            var index = _grid.Rows.Add(false, Exchanges[i], true, false, group);
            var combo = (DataGridViewComboBoxCell)_grid.Rows[index].Cells[4];
            // The group is added to the cell's own item list before it becomes the value, because
            // a combo cell whose value is not among its items makes the grid raise a data error.
            combo.Items.Add(group);
            combo.Value = group;
            combo.FlatStyle = FlatStyle.Flat;
        }
        // Checkbox column headers centred, the rest left-aligned.
        foreach (DataGridViewColumn c in _grid.Columns)
            c.HeaderCell.Style.Alignment = c is DataGridViewCheckBoxColumn && c.Index > 0
                ? DataGridViewContentAlignment.MiddleCenter : DataGridViewContentAlignment.MiddleLeft;
        // Header plus one row height per exchange, plus 2 for the border; with four exchanges and
        // unscaled 24s that gives 24 + 96 + 2 = 122.
        _grid.Height = _grid.ColumnHeadersHeight + _grid.RowTemplate.Height * Exchanges.Length + 2;

        // Checkbox cells only commit on the next click without this, which left toggles a row late.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += (_, e) =>
        {
            // RowIndex -1 is the header row, so only real row ticks recompute the flag.
            if (e.ColumnIndex == 0 && e.RowIndex >= 0)
            {
                // Keep the header checkbox in step with the rows.
                _allChecked = _grid.Rows.Cast<DataGridViewRow>()
                    .All(r => r.Cells[0].Value is true);
                // Repaints only the header cell of column 0, so the custom glyph picks up the new
                // flag.
                _grid.InvalidateCell(0, -1);
            }
        };
        // Ticking the header checkbox toggles every row.
        _grid.ColumnHeaderMouseClick += (_, e) =>
        {
            // Clicks on any other column header do nothing, since every column is NotSortable.
            if (e.ColumnIndex != 0) return;
            _allChecked = !_allChecked;
            // Each assignment raises CellValueChanged, which recomputes _allChecked from the rows;
            // once the last row is set, the recomputed value matches the toggled one.
            foreach (DataGridViewRow row in _grid.Rows) row.Cells[0].Value = _allChecked;
            _grid.InvalidateCell(0, -1);
        };
        _grid.CellPainting += (_, e) =>
        {
            if (e.ColumnIndex != 0 || e.RowIndex != -1) return;
            // Paints the header background first, because the default painting, text included, is
            // skipped once Handled is set.
            e.PaintBackground(e.CellBounds, true);
            var sz = CheckBoxRenderer.GetGlyphSize(e.Graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            // Centres the checkbox glyph in the header cell from the measured glyph size.
            var pt = new Point(
                e.CellBounds.X + (e.CellBounds.Width - sz.Width) / 2,
                e.CellBounds.Y + (e.CellBounds.Height - sz.Height) / 2);
            CheckBoxRenderer.DrawCheckBox(e.Graphics, pt,
                _allChecked
                    ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
                    : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            e.Handled = true;
        };
    }

    // --- layout ---------------------------------------------------------

    private bool _layouting;

    private void LayoutForm()
    {
        // SetBounds on child controls can raise _scroll.Resize, which calls straight back into
        // this method.
        if (_layouting) return;          // re-entrancy guard; SetBounds can fire resize
        _layouting = true;

        var master = IsMaster;
        // Two-column grid: the left column starts at 22 and is 232 wide, ending at 254, and the
        // right column starts at 272.
        var col2 = S(272);               // right-hand column x
        var half = S(232);

        var y = S(10);

        // Top block.
        _createFor.SetBounds(S(16), y, S(260), S(24)); y += S(28);
        _master.SetBounds(S(22), y, S(152), S(24));
        y += S(34);
        _typeLabel.SetBounds(S(22), y, S(200), S(18));
        _type.SetBounds(S(22), y + S(20), S(228), S(24));
        _addMaster.Visible = _addMasterLabel.Visible = master;
        _addMaster.SetBounds(col2 + S(8), y + S(22), S(38), S(20));
        _addMasterLabel.SetBounds(col2 + S(52), y + S(20), S(120), S(24));
        y += S(56);
        _serverLabel.SetBounds(S(22), y, half, S(18));
        _server.SetBounds(S(22), y + S(20), S(228), S(24));
        y += S(52);

        // User details — two columns of label-over-box.
        _headDetails.SetBounds(S(22), y, S(200), S(20)); y += S(22);
        // Places fields two per row, left then right; the eight fields in _fields give four rows,
        // each 41 units below the last.
        for (var i = 0; i < _fields.Count; i += 2)
        {
            Place(_fields[i], S(22), y, half);
            Place(_fields[i + 1], col2, y, half);
            y += S(41);
        }

        // Masters only.
        _headSharing.Visible = _plLabel.Visible = _brkLabel.Visible
            = _plShare.Visible = _brkShare.Visible = _plNote.Visible = _brkNote.Visible = master;
        // The Exchange heading shows for both types; only what sits under it changes, with
        // switches for masters and the grid for clients.
        _headExchange.Visible = true;
        _grid.Visible = !master;
        // Auto square-off is offered only for clients; SaveAsync also forces margin_square_off
        // false for masters.
        _autoSquare.Visible = _autoSquareLabel.Visible = !master;
        foreach (var (sw, label) in _exSwitches)
            sw.Visible = label.Visible = master;

        if (master)
        {
            y += S(2);
            _headSharing.SetBounds(S(22), y, S(200), S(20)); y += S(22);
            _plLabel.SetBounds(S(22), y, half, S(18));
            _plShare.SetBounds(S(22), y + S(18), half, S(24));
            _brkLabel.SetBounds(col2, y, half, S(18));
            _brkShare.SetBounds(col2, y + S(18), half, S(24));
            // The notes sit under the share boxes at y + 46, filled by UpdateNotes with the upline
            // cap and the remainder.
            _plNote.SetBounds(S(22), y + S(46), half, S(20));
            _brkNote.SetBounds(col2, y + S(46), half, S(20));
            y += S(72);
            _headExchange.SetBounds(S(22), y, S(200), S(20)); y += S(24);
            PlaceSwitches(_exSwitches, y);
            y += S(60);
        }
        else
        {
            y += S(2);
            _headExchange.SetBounds(S(22), y, S(200), S(20)); y += S(24);
            // Uses the grid height fixed in BuildGrid, so every exchange row shows without a
            // scrollbar.
            _grid.SetBounds(S(22), y, S(484), _grid.Height);
            y += _grid.Height + S(40);
        }

        // High low — a row of switches.
        _headHighLow.SetBounds(S(22), y, S(300), S(20)); y += S(24);
        PlaceSwitches(_hlSwitches, y);
        y += S(50);

        _changePw.SetBounds(S(16), y, S(260), S(24));
        _autoSquare.SetBounds(col2 + S(8), y, S(38), S(20));
        _autoSquareLabel.SetBounds(col2 + S(52), y - S(2), S(140), S(24));
        y += S(40);

        // Save and Cancel sit side by side, each half the content width.
        int buttonWidth = S(248);
        _save.SetBounds(S(14), y, buttonWidth, S(28));
        _cancel.SetBounds(S(14) + buttonWidth + S(6), y, buttonWidth, S(28));
        y += S(34);
        _status.SetBounds(S(14), y, S(500), S(60));
        y += S(66);

        // The final y becomes the scrollable height, so the status label under the buttons can
        // always be scrolled into view.
        _scroll.AutoScrollMinSize = new Size(S(520), y);
        _layouting = false;
    }

    private static void Place((Label label, TextBox box) f, int x, int y, int w)
    {
        f.label.SetBounds(x, y, w, S(18));
        f.box.SetBounds(x, y + S(18), w, S(24));
    }

    /// <summary>Lay switches out left to right in a single row, each followed by its label.</summary>
    private static void PlaceSwitches(List<(ToggleSwitch sw, Label label)> list, int y)
    {
        // Each switch takes a 98-unit step: the switch at x, its label at x + 44; the fifth entry
        // therefore starts at 22 + 4 × 98 = 414.
        int x = S(22);
        foreach (var (sw, label) in list)
        {
            sw.SetBounds(x, y, S(38), S(20));
            label.SetBounds(x + S(44), y - S(2), S(60), S(24));
            x += S(98);
        }
    }

    // --- data -----------------------------------------------------------

    private async Task StartAsync()
    {
        try
        {
            if (_preview)
            {
                // Preview mode fakes a short fetch and a viewer with a 100 cap, no brokerage
                // sharing and 500000 credit.
                await Task.Delay(100);
                _viewer = new ViewerLimits(PlCap: 100, BrkSharing: 0, Credit: 500000);
                UpdateNotes();
                return;
            }
            if (_isSuperAdmin)
            {
                // Super-admins are capped by the master they pick, not by their own record, so
                // only the master list is loaded for them.
                using var masters = await _api.GetJsonAsync("api/users?type=master");
                _masters = UserCreateData.ParseMasters(masters.RootElement);
                FillMasterBox();
            }
            else
            {
                // Viewer caps come from the viewer's own user record.
                using var detail = await _api.GetJsonAsync($"api/user/{_session.UserId}");
                // Admins and managers are limited by their own P&L cap, brokerage sharing and
                // credit, which UpdateNotes and SaveAsync read from _viewer.
                _viewer = UserCreateData.ParseViewer(detail.RootElement);
            }
            UpdateNotes();
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            // API errors show the server's message; network failures and timeouts show one generic
            // line. _viewer keeps its defaults either way.
            SetStatus(e is ApiException ? e.Message : "Cannot reach the server.", error: true);
        }
    }

    private void FillMasterBox()
    {
        // Called from the constructor with an empty master list and again once the fetch returns,
        // so the items are rebuilt from scratch each time.
        _master.Items.Clear();
        if (_isSuperAdmin)
        {
            _master.Items.Add("Select Master");
            // Real masters are added as MasterOption objects after a plain string placeholder;
            // ChosenMaster tells them apart by type, so the placeholder never counts as a choice.
            foreach (var m in _masters) _master.Items.Add(m);
        }
        else
        {
            // Non-super-admins create under themselves, so the master box only shows their own
            // system id and stays locked.
            var sid = !string.IsNullOrWhiteSpace(_session.SystemId) ? _session.SystemId : _session.Name;
            // This entry is a string, not a MasterOption, so ChosenMaster stays null for
            // non-super-admins and SaveAsync sends no owner fields.
            _master.Items.Add(sid.ToUpperInvariant());
        }
        // Each branch adds at least one item, so index 0 always exists.
        _master.SelectedIndex = 0;
        _master.Enabled = _createFor.Checked && _isSuperAdmin; // enabled only once "Create Account for User" ticks
        _createFor.Enabled = _isSuperAdmin;            // admins/managers are always creating under themselves
    }

    /// <summary>The chosen master record, or null when neither the tick box nor a selection applies.</summary>
    private MasterOption? ChosenMaster =>
        _createFor.Checked && _master.SelectedItem is MasterOption m ? m : null;

    /// <summary>
    /// The ?? binds before the ?:, so a super-admin with no chosen master gets a cap of 100 while
    /// others get their own record's cap.
    /// </summary>
    private double PlCap => _isSuperAdmin ? ChosenMaster?.PlCap ?? 100 : _viewer.PlCap;

    /// <summary>
    /// Invariant culture, so "12.5" is 12.5 on any locale; empty or unparseable text counts as 0.
    /// </summary>
    private static double Parse(string s) =>
        double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>Refresh the upline/our notes under each sharing box.</summary>
    private void UpdateNotes()
    {
        var cap = PlCap;
        // Super-admins have no brokerage cap to share from, so their brokerage upline shows 0.
        var brkCap = _isSuperAdmin ? 0 : _viewer.BrkSharing;
        var plShare = Parse(_plShare.Text);
        var brkShare = Parse(_brkShare.Text);
        // "Our" is the cap minus the entered share, floored at 0: a cap of 100 with 30 shows
        // 70.00, and with 120 shows 0.00.
        _plNote.Text = $"Upline : {cap:0.00}" + "   |   " + $"Our : {Math.Max(0, cap - plShare):0.00}";
        _brkNote.Text = $"Upline : {brkCap:0.00}" + "   |   " + $"Our : {Math.Max(0, brkCap - brkShare):0.00}";
    }

    private void SetStatus(string text, bool error = false)
    {
        // The same label carries both errors and success messages; only the colour tells them
        // apart.
        _status.ForeColor = error ? Color.FromArgb(170, 30, 30) : Color.FromArgb(30, 110, 40);
        _status.Text = text;
    }

    private void ResetForm()
    {
        // Credit is left out of this list because it is set back to "0" rather than cleared.
        foreach (var box in new[] { _name, _username, _password, _retype, _mobile, _city, _remark, _plShare, _brkShare })
            box.Clear();
        _credit.Text = "0";
        // Setting the type back to Client relays out the form through its handler if Master was
        // selected.
        _type.SelectedIndex = 0;
        _server.SelectedIndex = 0;
        // Unticking raises the tick box handler, which locks the master box again and refreshes
        // the notes.
        _createFor.Checked = false;
        _changePw.Checked = true;
        _autoSquare.Checked = false;
        _addMaster.Checked = false;
        foreach (var (sw, _) in _exSwitches.Concat(_hlSwitches)) sw.Checked = false;
        // Puts back the row values from BuildGrid; each change to column 0 also clears the
        // select-all flag through CellValueChanged. The Group column keeps its single value.
        foreach (DataGridViewRow row in _grid.Rows)
        {
            row.Cells[0].Value = false;
            row.Cells[2].Value = true;
            row.Cells[3].Value = false;
        }
        SetStatus("");
        UpdateNotes();
    }

    private async Task SaveAsync()
    {
        // Guards against a second click while a save is awaiting; the button is also disabled
        // below.
        if (_busy) return;

        var name = _name.Text.Trim();
        var login = _username.Text.Trim();
        var mobile = _mobile.Text.Trim();
        var master = IsMaster;

        // Checks run in order, and only the first failure is reported.
        string? err = null;
        if (name.Length == 0 || login.Length == 0) err = "Name and Username are required.";
        else if (!System.Text.RegularExpressions.Regex.IsMatch(login, @"^[A-Za-z0-9_.-]{3,40}$"))
            err = "Username must be 3-40 characters (letters, numbers, _ . -).";
        else if (_password.Text.Length == 0) err = "Password is required.";
        else if (_password.Text.Length < 6) err = "Password must be at least 6 characters.";
        else if (_password.Text != _retype.Text) err = "Password and Retype Password must match.";
        else if (mobile.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(mobile, @"^\d{10}$"))
            err = "Mobile Number must be a 10-digit number.";
        else if (!long.TryParse(_credit.Text.Trim().Length == 0 ? "0" : _credit.Text.Trim(),
                    System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var creditVal))
            err = "Credit must be a whole number.";
        else if (!_isSuperAdmin && creditVal > _viewer.Credit && !_preview)
            err = $"Insufficient balance. You have {_viewer.Credit:0.##} coins.";
        else if (_isSuperAdmin && !master && ChosenMaster is null)
            err = "Tick \"Create Account for User\" and choose the Master this client belongs to.";
        else if (_isSuperAdmin && _createFor.Checked && ChosenMaster is null)
            err = "Choose the Master.";
        else if (master)
        {
            // The masters' branch requires both share boxes, and P&L is capped by PlCap with a
            // 0.0001 tolerance: with a cap of 100, 100.00005 passes and 100.001 fails.
            if (_plShare.Text.Trim().Length == 0 || _brkShare.Text.Trim().Length == 0)
                err = "PL Sharing and Brk Sharing are required.";
            else if (Parse(_plShare.Text) > PlCap + 0.0001)
                err = $"PL Sharing cannot exceed {PlCap:0.##}%.";
        }
        else if (SelectedExchanges().Count == 0) err = "Select at least one exchange.";

        if (err is not null) { SetStatus(err, error: true); return; }

        // Masters pick exchanges with the switches, clients from the grid.
        var highLow = _hlSwitches.Where(x => x.sw.Checked).Select(x => x.label.Text).ToList();
        // Exchange names come from the switch labels or the grid's Exchange column, so the label
        // text is the value sent.
        var exchanges = master ? _exSwitches.Where(x => x.sw.Checked).Select(x => x.label.Text).ToList() : SelectedExchanges();

        // The per-exchange grid config the detail drill-in reads back.
        var detailSettings = new Dictionary<string, object?> { ["high_low_exchanges"] = highLow };
        if (!master)
        {
            var map = new Dictionary<string, object?>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.Cells[0].Value is not true) continue;
                // Each ticked client row becomes an entry keyed by its exchange name, carrying its
                // two brokerage ticks and group; unticked rows are left out.
                map[(string)row.Cells[1].Value!] = new
                {
                    turnover_brokerage = row.Cells[2].Value is true,
                    symbol_brokerage = row.Cells[3].Value is true,
                    group = row.Cells[4].Value as string ?? "",
                };
            }
            detailSettings["desktop_exchange_settings"] = map;
        }
        else detailSettings["desktop_add_master"] = _addMaster.Checked;

        var body = new Dictionary<string, object?>
        {
            ["name"] = name,
            ["username"] = login,
            ["system_id"] = login,
            ["role"] = master ? "manager" : "customer",
            ["password"] = _password.Text,
            ["coin_balance"] = long.Parse(_credit.Text.Trim().Length == 0 ? "0" : _credit.Text.Trim(), System.Globalization.CultureInfo.InvariantCulture),
            ["exchange_allow"] = CsvOrNull(exchanges),
            ["high_low_exchanges"] = highLow,
            ["detail_settings"] = detailSettings,
            ["change_password_on_first_login"] = _changePw.Checked,
            ["margin_square_off"] = !master && _autoSquare.Checked,
            ["profit_loss_sharing"] = master ? Parse(_plShare.Text) : 0,
            ["brk_sharing"] = master ? Parse(_brkShare.Text) : 0,
            ["login_server"] = _server.SelectedIndex == 1 ? "demo" : "alpha",
            ["server"] = _server.SelectedIndex == 1 ? "demo" : "alpha",
        };
        // Optional fields are sent only when not empty after trimming.
        if (mobile.Length > 0) body["mobile"] = mobile;
        if (_city.Text.Trim().Length > 0) body["city"] = _city.Text.Trim();
        if (_remark.Text.Trim().Length > 0) body["remark"] = _remark.Text.Trim();
        var owner = ChosenMaster;
        // Set only for super-admins who ticked the box and picked a real master; the same id goes
        // under all three owner keys.
        if (owner is not null)
        {
            body["managed_by"] = owner.Id;
            body["parent_id"] = owner.Id;
            body["under_user_id"] = owner.Id;
        }

        // Busy state is set only after validation passes, so a failed check leaves the button
        // enabled.
        _busy = true;
        _save.Enabled = false;
        SetStatus("Saving…");
        try
        {
            if (_preview)
            {
                // Preview reports success without clearing the form.
                await Task.Delay(300);
                SetStatus($"User created. Username: {login}");
                return;
            }
            using var doc = await _api.PostJsonAsync("api/user/create", body);
            // Uses generated.system_id from the reply when it is present and not null; otherwise
            // falls back to the typed login.
            var generated = doc.RootElement.TryGetProperty("generated", out var g) &&
                g.TryGetProperty("system_id", out var sid) ? sid.GetString() ?? login : login;
            // The form is cleared before the status is set, because ResetForm clears the status
            // label.
            ResetForm();
            SetStatus($"User created. Username: {generated}");
            // Admin/manager created this under themselves, so their own balance dropped.
            if (!_isSuperAdmin)
                _viewer = _viewer with { Credit = Math.Max(0, _viewer.Credit - (long)(body["coin_balance"] ?? 0L)) };
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            SetStatus(e is ApiException ? e.Message : "Cannot reach the server.", error: true);
        }
        finally
        {
            // The page may have been disposed while the request was awaited; the controls are
            // touched only if it still exists.
            if (!IsDisposed) { _busy = false; _save.Enabled = true; }
        }
    }

    /// <summary>
    /// Ticked grid rows in display order, returning their exchange names; SaveAsync also uses the
    /// count for the client validation.
    /// </summary>
    private List<string> SelectedExchanges() =>
        _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Cells[0].Value is true)
            .Select(r => (string)r.Cells[1].Value!)
            .ToList();

    /// <summary>
    /// Joins with comma and space, e.g. ["NSE", "MCX"] gives "NSE, MCX"; an empty list gives null.
    /// </summary>
    internal static string? CsvOrNull(List<string> l) => l.Count == 0 ? null : string.Join(", ", l);

    // --- smoke-preview hooks ---------------------------------------------

    /// <summary>Switch between Client and Master without a real click, for the UI smoke preview.</summary>
    public void PreviewSetType(bool master) => _type.SelectedIndex = master ? 1 : 0;

    /// <summary>Scroll to the bottom so the Save row is reachable from a test, without clicking about.</summary>
    public void PreviewScrollToEnd() =>
        _scroll.AutoScrollPosition = new Point(0, _scroll.DisplayRectangle.Height);
}
