/*
 * Lets an operator choose one quantity group per exchange for a single user and save that choice
 * to the server. When the panel becomes visible or the exchange changes, LoadAsync fetches the
 * user record and pulls out detail_settings. It resolves the stored group id against
 * QtyGroupCatalog, and ShowGroups rebuilds both _rows and the grid from that id. Clicking column 0
 * or 1 moves the single check mark; Update runs SaveAsync, which fetches the user again, merges
 * the choice into group_quantity_group and PUTs detail_settings back. The _busy flag stops loads
 * and saves from overlapping, and each one ends by reloading if the exchange changed while it ran.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text.Json.Nodes;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// Group Settings: one quantity group per exchange, picked with a checkbox,
/// updated with a visible button and saved to the user's detail_settings.
/// The group rows themselves are defined by QtyGroupCatalog, and their limits
/// live on the Quantity Settings page.
/// </summary>
public sealed class GroupSettingsPage : Panel
{
    private readonly ApiClient _api;
    /// <summary>
    /// When true, load and save never call the API and only change local state, with the current
    /// clock as the timestamp.
    /// </summary>
    private readonly bool _preview;
    private readonly UserListRow _user;

    private readonly ComboBox _exchange = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.White
    };

    private readonly Button _update = new() { Text = "Update" };
    private readonly Label _status = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Kept index-for-index with the grid rows: CellClick, PaintCells and FillSelection all read
    /// _rows[i] by grid row index, so ShowGroups always rebuilds the two together.
    /// </summary>
    private readonly List<Row> _rows = new();

    /// <summary>
    /// Id of the group saved for the current exchange; it only changes after a load, or after a
    /// save that succeeds.
    /// </summary>
    private string _assigned = "DEFAULT";
    /// <summary>
    /// Last detail_settings that was loaded or saved; SaveAsync does not merge into this copy but
    /// fetches a fresh one.
    /// </summary>
    private JsonObject _detail = new();
    /// <summary>
    /// Display text shown only in the checked row's Last Updated cell.
    /// </summary>
    private string _lastUpdated = "";
    /// <summary>
    /// Guards against overlapping requests; a load or save started while busy is dropped, not
    /// queued.
    /// </summary>
    private bool _busy;

    public GroupSettingsPage(ApiClient api, bool preview, UserListRow user)
    {
        _api = api;
        _preview = preview;
        _user = user;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = Theme.Ui();

        var exchangeLbl = new Label
        {
            Text = "Exchange :",
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Font = Theme.Ui(8.5f, FontStyle.Bold)
        };

        StyleUpdate(_update);
        // SaveAsync catches its own network and API errors, so this async handler only lets other
        // exception types escape.
        _update.Click += async (_, _) => await SaveAsync();

        BuildGrid();
        Controls.Add(_grid);

        // The grid was added first and the filter panel and strip later, so WinForms docks the
        // strip at the far left, the panel beside it, and the grid fills what is left.
        var filter = AttachSideFilter(this);
        exchangeLbl.SetBounds(Dpi.S(2), Dpi.S(32), Dpi.S(84), Dpi.S(24));
        _exchange.SetBounds(Dpi.S(90), Dpi.S(32), Dpi.S(116), Dpi.S(24));
        _update.SetBounds(Dpi.S(90), Dpi.S(70), Dpi.S(54), Dpi.S(26));
        _status.SetBounds(Dpi.S(8), Dpi.S(108), Dpi.S(198), Dpi.S(80));
        filter.Controls.AddRange(new Control[] { exchangeLbl, _exchange, _update, _status });
        filter.Resize += (_, _) =>
        {
            // Keeps the combo stretched to the panel, with a floor of 80 scaled pixels; at the
            // initial width of 214 this gives 214 - 98 = 116, the same width set above.
            var inner = Math.Max(Dpi.S(80), filter.Width - Dpi.S(98));
            _exchange.SetBounds(Dpi.S(90), Dpi.S(32), inner, Dpi.S(24));
            _status.Width = filter.Width - Dpi.S(16);
        };

        foreach (var ex in QtyGroupCatalog.Exchanges)
        {
            _exchange.Items.Add(ex);
        }

        // Set before the handler is attached, so this first selection does not start a load; the
        // first load comes from VisibleChanged.
        _exchange.SelectedItem = "NSE";
        _exchange.SelectedIndexChanged += async (_, _) => await LoadAsync();

        // Build the view as soon as it is shown.
        VisibleChanged += async (_, _) => { if (Visible) await LoadAsync(); };
    }

    private void BuildGrid()
    {
        // DoubleBuffered is protected on DataGridView, so it is set through reflection to cut
        // repaint flicker; if the property is not found, the ?. skips it silently.
        typeof(DataGridView)
            .GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
            .SetValue(_grid, true);
        _grid.Dock = DockStyle.Fill;
        // Cells are never edited; all interaction goes through CellClick below.
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.BorderStyle = BorderStyle.None;
        _grid.BackgroundColor = Color.White;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersHeight = Dpi.S(32);
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.RowTemplate.Height = Dpi.S(28);
        _grid.Font = Theme.Ui();
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = Color.FromArgb(236, 239, 244);

        var head = _grid.ColumnHeadersDefaultCellStyle;
        head.BackColor = Color.FromArgb(248, 249, 252);
        head.ForeColor = Color.FromArgb(90, 98, 112);
        head.Font = Theme.Ui(8.5f, FontStyle.Bold);
        head.SelectionBackColor = head.BackColor;

        // Column 0 holds the checkbox, which PaintCells draws, so it has no header text; the fill
        // weights 4:22:16:8 split the width left after the minimums.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "",
            FillWeight = 4,
            MinimumWidth = Dpi.S(28)
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Group",
            FillWeight = 22,
            MinimumWidth = Dpi.S(140)
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Last Updated",
            FillWeight = 16,
            MinimumWidth = Dpi.S(140)
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "View",
            FillWeight = 8,
            MinimumWidth = Dpi.S(48)
        });
        _grid.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

        _grid.CellPainting += PaintCells;
        _grid.CellClick += (_, e) =>
        {
            // Header clicks come in with RowIndex -1 and are ignored here.
            if (e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;

            // Clicking the group name (or the checkbox) selects that group.
            if (e.ColumnIndex == 0 || e.ColumnIndex == 1)
            {
                // Keeps exactly one row checked; this only changes local state, and nothing is
                // saved until Update is pressed.
                foreach (var r in _rows) r.Checked = false;
                _rows[e.RowIndex].Checked = true;
                _grid.InvalidateColumn(0);
                FillSelection();
            }

            // View opens the group's breakdown popup.
            if (e.ColumnIndex == 3)
            {
                // Shows only the group label and points to Quantity Settings; no data is loaded
                // for it.
                MessageBox.Show(this,
                    _rows[e.RowIndex].Label
                    + "\n\nScript limits for this group are on Quantity Settings.",
                    "Group", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
    }

    // ------------------------------------------------------------------

    private async Task LoadAsync()
    {
        if (_busy) return;
        // Falls back to "NSE" when no item is selected; the finally block compares against the
        // same expression.
        var exchange = _exchange.SelectedItem as string ?? "NSE";
        _busy = true;
        _status.ForeColor = Color.FromArgb(70, 70, 70);
        _status.Text = "Loading…";
        try
        {
            // Starts from the exchange's first catalog group, so a failed fetch still leaves a
            // grid for the right exchange.
            _assigned = QtyGroupCatalog.For(exchange)[0].Id;
            _lastUpdated = "";

            if (_preview)
            {
                // Preview always shows DEFAULT as assigned, stamped with the current time.
                _assigned = "DEFAULT";
                _lastUpdated = DateTime.Now.ToString("M/d/yyyy h:mm tt",
                    System.Globalization.CultureInfo.InvariantCulture);
                ShowGroups(exchange, _assigned);
                _status.Text = "";
                return;
            }

            using var detail = await _api.GetJsonAsync(
                "api/user/" + _user.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var person = UserElement(detail.RootElement);
            _detail = DetailObject(person);
            // GroupId returns "" when nothing is stored for the exchange; ShowGroups still checks
            // the first row if the id matches none.
            _assigned = QtyGroupCatalog.Find(exchange, GroupId(_detail, exchange)).Id;
            _lastUpdated = TimeText(person);

            ShowGroups(exchange, _assigned);
            _status.Text = "";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            ShowGroups(exchange, _assigned);
            _status.ForeColor = Color.FromArgb(170, 30, 30);
            _status.Text = ex is ApiException ? ex.Message : "Cannot reach the server.";
        }
        finally
        {
            _busy = false;
            // If the user switched exchange during the await, that change's LoadAsync returned at
            // the _busy check. This reloads for the new exchange so the grid does not show the old
            // one.
            if (exchange != (_exchange.SelectedItem as string ?? "NSE")) await LoadAsync();   // the exchange changed meanwhile
        }
    }

    private async Task SaveAsync()
    {
        if (_busy) return;
        var exchange = _exchange.SelectedItem as string ?? "NSE";
        // With no checked row, the first group is saved; an empty catalog makes the save a no-op.
        var picked = _rows.FirstOrDefault(r => r.Checked) ?? _rows.FirstOrDefault();
        if (picked == null) return;

        if (_preview)
        {
            _assigned = picked.Id;
            _lastUpdated = DateTime.Now.ToString("M/d/yyyy h:mm tt",
                System.Globalization.CultureInfo.InvariantCulture);
            ShowGroups(exchange, _assigned);
            _status.Text = "Updated.";
            return;
        }

        _busy = true;
        _status.ForeColor = Color.FromArgb(70, 70, 70);
        _status.Text = "Saving…";
        try
        {
            // Fetching again means the PUT sends the server's current copy of the other
            // detail_settings keys, not the copy read at load time.
            using var doc = await _api.GetJsonAsync(
                "api/user/" + _user.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var detail = DetailObject(UserElement(doc.RootElement));

            // Per-exchange map of group ids, created when it is missing or not an object; saving
            // group B for exchange X onto {"NSE":"A"} gives {"NSE":"A","X":"B"}.
            var map = detail["group_quantity_group"] as JsonObject ?? new JsonObject();
            map[exchange] = picked.Id;
            detail["group_quantity_group"] = map;
            detail["group_quantity_exchange"] = exchange;

            await _api.PutJsonAsync(
                "api/user/" + _user.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                new { detail_settings = detail });

            // Local state is updated only after the PUT returns; on failure the grid keeps the
            // user's check but _assigned keeps the old id.
            _detail = detail;
            _assigned = picked.Id;
            // The timestamp comes from the local clock, not from the server's response.
            _lastUpdated = DateTime.Now.ToString("M/d/yyyy h:mm tt",
                System.Globalization.CultureInfo.InvariantCulture);
            ShowGroups(exchange, _assigned);
            _status.ForeColor = Color.FromArgb(24, 150, 70);
            _status.Text = "Updated " + picked.Label + ".";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            _status.ForeColor = Color.FromArgb(170, 30, 30);
            _status.Text = ex is ApiException ? ex.Message : "Cannot reach the server.";
        }
        finally
        {
            _busy = false;
            if (exchange != (_exchange.SelectedItem as string ?? "NSE")) await LoadAsync();   // the exchange changed meanwhile
        }
    }

    private void ShowGroups(string exchange, string assigned)
    {
        _rows.Clear();
        foreach (var g in QtyGroupCatalog.For(exchange))
        {
            _rows.Add(new Row
            {
                Id = g.Id,
                Label = g.Label,
                Checked = g.Id.Equals(assigned, StringComparison.OrdinalIgnoreCase)
            });
        }
        // Makes sure at least one row is checked whenever the catalog has groups.
        if (_rows.Count > 0 && !_rows.Any(r => r.Checked))
        {
            _rows[0].Checked = true;
        }

        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var r in _rows)
        {
            // Columns 0 and 3 get empty text because PaintCells draws them; only the checked row
            // shows the timestamp.
            var idx = _grid.Rows.Add(new object[] { "", r.Label, r.Checked ? _lastUpdated : "", "" });
            _grid.Rows[idx].Tag = r;
            if (r.Checked)
            {
                _grid.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(214, 220, 228);
            }
        }
        // Clears the default selection so its highlight does not hide the checked row's background
        // colour.
        _grid.ClearSelection();
        _grid.ResumeLayout();
        _grid.InvalidateColumn(0);
        _grid.InvalidateColumn(3);
    }

    /// <summary>Highlight the selected row and show Last Updated on it only.</summary>
    private void FillSelection()
    {
        // Bounded by both counts in case the grid and _rows ever differ in length.
        for (var i = 0; i < _grid.Rows.Count && i < _rows.Count; i++)
        {
            var r = _rows[i];
            _grid.Rows[i].DefaultCellStyle.BackColor = r.Checked
                ? Color.FromArgb(214, 220, 228)
                : Color.White;
            _grid.Rows[i].Cells[2].Value = r.Checked ? _lastUpdated : "";
        }
        _grid.InvalidateColumn(0);
    }

    /// <summary>Checkbox column (0) and view column (3) are painted by hand.</summary>
    private void PaintCells(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Header cells (RowIndex -1) are left to default painting.
        if (e.Graphics == null || e.RowIndex < 0)
            return;

        if (e.ColumnIndex == 0)
        {
            e.PaintBackground(e.CellBounds, true);
            // Example: a cell 28 pixels wide with a 13-pixel box gives an x offset of (28 - 13) /
            // 2 = 7.
            var chosen = e.RowIndex < _rows.Count && _rows[e.RowIndex].Checked;
            var box = Dpi.S(13);
            var r = new Rectangle(
                e.CellBounds.X + (e.CellBounds.Width - box) / 2,
                e.CellBounds.Y + (e.CellBounds.Height - box) / 2,
                box,
                box);
            ControlPaint.DrawCheckBox(
                e.Graphics, r, chosen ? ButtonState.Checked : ButtonState.Normal);
            // Marks the cell as painted so the grid does not draw its empty text over the
            // checkbox.
            e.Handled = true;
            return;
        }

        if (e.ColumnIndex == 3)
        {
            e.PaintBackground(e.CellBounds, true);
            DrawViewIcon(e.Graphics, e.CellBounds);
            e.Handled = true;
        }
    }

    /// <summary>A small "view table" glyph for the per-group detail.</summary>
    private static void DrawViewIcon(Graphics g, Rectangle cell)
    {
        var box = Dpi.S(14);
        var r = new Rectangle(
            cell.X + (cell.Width - box) / 2,
            cell.Y + (cell.Height - box) / 2,
            box,
            box);
        using var pen = new Pen(Color.FromArgb(70, 90, 120), 1.2f);
        using var fill = new SolidBrush(Color.FromArgb(225, 232, 242));
        g.FillRectangle(fill, r);
        g.DrawRectangle(pen, r);
        // Two horizontal lines at one and two thirds and one vertical line at one third draw a
        // small table; with box 14, integer division puts them at Y+4, Y+9 and X+4.
        var mid = r.Y + box / 3;
        var lower = r.Y + (2 * box) / 3;
        g.DrawLine(pen, r.X, mid, r.Right, mid);
        g.DrawLine(pen, r.X, lower, r.Right, lower);
        var col = r.X + box / 3;
        g.DrawLine(pen, col, r.Y, col, r.Bottom);
    }

    /// <summary>
    /// Side filter: the vertical "Filter" tab hugging the left edge and
    /// a light panel beside it. Returns the panel to fill with controls.
    /// </summary>
    private static Panel AttachSideFilter(Control page)
    {
        var strip = new Panel
        {
            Dock = DockStyle.Left,
            Width = Dpi.S(28),
            BackColor = Color.FromArgb(240, 241, 243)
        };
        strip.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var f = Theme.Ui(8.5f, FontStyle.Bold);
            using var sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            // Moves the origin to the strip's centre, 36 scaled pixels down, then rotates 90
            // degrees so "Filter" reads top to bottom, centred on that point.
            g.TranslateTransform(strip.Width / 2f, Dpi.S(36));
            g.RotateTransform(90);
            g.DrawString("Filter", f, Brushes.Black, 0, 0, sf);
        };

        var panel = new Panel
        {
            Dock = DockStyle.Left,
            Width = Dpi.S(214),
            BackColor = Color.FromArgb(221, 221, 221)
        };
        var head = new Label
        {
            Text = "Filter",
            Dock = DockStyle.Top,
            Height = Dpi.S(22),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = Theme.Ui(8.5f, FontStyle.Bold),
            BackColor = Color.FromArgb(232, 232, 232)
        };
        panel.Controls.Add(head);

        // Add order sets dock order: the strip is added last, so it sits against the left edge
        // with the panel to its right.
        page.Controls.Add(panel);
        page.Controls.Add(strip);
        return panel;
    }

    private static void StyleUpdate(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = Color.FromArgb(173, 204, 50);
        b.ForeColor = Color.FromArgb(40, 50, 20);
        b.Font = Theme.Ui(8.5f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    // ------------------------------------------------------------------

    private static System.Text.Json.JsonElement UserElement(System.Text.Json.JsonElement root)
    {
        // Accepts {"user":{...}}, {"data":{"user":{...}}}, {"data":{...}}, or the bare root as the
        // user object.
        if (root.TryGetProperty("user", out var wrapped) &&
            wrapped.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            return wrapped;
        }
        if (root.TryGetProperty("data", out var data) &&
            data.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            return data.TryGetProperty("user", out var u) &&
                   u.ValueKind == System.Text.Json.JsonValueKind.Object
                ? u
                : data;
        }
        return root;
    }

    private static JsonObject DetailObject(System.Text.Json.JsonElement person)
    {
        if (person.ValueKind == System.Text.Json.JsonValueKind.Object &&
            person.TryGetProperty("detail_settings", out var ds) &&
            ds.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // Copies the element through its raw text into a mutable JsonObject that no longer
            // depends on the JsonDocument, which the caller disposes.
            return JsonNode.Parse(ds.GetRawText()) as JsonObject ?? new JsonObject();
        }
        return new JsonObject();
    }

    private static string GroupId(JsonObject detail, string exchange)
    {
        if (detail["group_quantity_group"] is JsonObject map)
        {
            // Tries the exchange key as given, then in upper case, then in lower case.
            var node = map[exchange] ?? map[exchange.ToUpperInvariant()] ?? map[exchange.ToLowerInvariant()];
            if (node is JsonValue v && v.TryGetValue<string>(out var s))
                return s;
            // A non-string value, such as a number, falls back to its JSON text.
            return node?.ToString() ?? "";
        }
        return "";
    }

    private static string TimeText(System.Text.Json.JsonElement person)
    {
        // updated_at is tried before detail_updated_at; the first one that parses wins.
        foreach (var key in new[] { "updated_at", "detail_updated_at" })
        {
            if (!person.TryGetProperty(key, out var value))
                continue;

            var text = value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString() ?? ""
                : "";
            // Text without a zone is read as UTC in the invariant culture, then shown in local
            // time.
            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var utc))
            {
                return utc.ToLocalTime().ToString("M/d/yyyy h:mm tt",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            // A second attempt parses with the current culture and shows the value as is.
            if (DateTime.TryParse(text, out var local))
            {
                return local.ToString("M/d/yyyy h:mm tt",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        return "";
    }

    /// <summary>
    /// One catalog group as a grid row; only Checked changes after the row is built.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; init; } = "";
        public string Label { get; init; } = "";
        public bool Checked { get; set; }
    }
}
