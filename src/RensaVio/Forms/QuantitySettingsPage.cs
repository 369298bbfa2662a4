/*
 * Shows one user's per-script quantity limits for a chosen exchange in a grid, with a left filter
 * panel holding the exchange picker, an Edit/Update button and a status label. The button toggles
 * edit mode, which unlocks only the Qty Max and Breakup Qty columns; the second click saves. A
 * save checks every row, fetches the user's JSON, replaces this exchange's entry in both quantity
 * maps inside detail_settings, and PUTs the whole object back. LoadAsync reloads the grid whenever
 * the page becomes visible or the exchange changes, and Fill writes the rows. _editing, _busy and
 * _when are shared by the load, edit and save paths.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

public sealed partial class QuantitySettingsPage : Panel
{
    private readonly ApiClient _api;
    /// <summary>
    /// When true, SaveAsync only leaves edit mode and never contacts the server.
    /// </summary>
    private readonly bool _preview;
    private readonly UserListRow _user;
    private readonly ComboBox _exchange = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
    private readonly Button _edit = new() { Text = "Edit" };
    private readonly Label _status = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Set only while a server save is running, so a second Update click during that save returns
    /// at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while the button reads "Update"; the next click then saves instead of entering edit
    /// mode.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Timestamp text that Fill writes into every row's Last Updated cell; it is replaced after
    /// each successful save.
    /// </summary>
    private string _when = "";

    public QuantitySettingsPage(ApiClient api, bool preview, UserListRow user)
    {
        _api = api;
        _preview = preview;
        _user = user;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = Theme.Ui(9f);

        var exchangeLabel = new Label
        {
            Text = "Exchange :", AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
            Font = Theme.Ui(8.5f, FontStyle.Bold),
        };
        StyleEdit(_edit, false);
        _edit.Click += async (_, _) => await ToggleEditAsync();

        BuildGrid();
        Controls.Add(_grid);

        // The grid was added first, so it docks last and fills whatever the two left-docked panels
        // leave; the strip is added last and sits at the far left edge.
        var filter = AttachSideFilter(this);
        exchangeLabel.SetBounds(Dpi.S(2), Dpi.S(32), Dpi.S(84), Dpi.S(24));
        _exchange.SetBounds(Dpi.S(90), Dpi.S(32), Dpi.S(116), Dpi.S(24));
        _edit.SetBounds(Dpi.S(90), Dpi.S(70), Dpi.S(54), Dpi.S(26));
        _status.SetBounds(Dpi.S(8), Dpi.S(108), Dpi.S(198), Dpi.S(80));
        filter.Controls.AddRange(new Control[] { exchangeLabel, _exchange, _edit, _status });
        filter.Resize += (_, _) =>
        {
            // Keeps the picker at least 80 scaled units wide; a 214-wide filter gives 214 − 98 =
            // 116, which matches the initial bounds.
            var w = Math.Max(Dpi.S(80), filter.Width - Dpi.S(98));
            _exchange.SetBounds(Dpi.S(90), Dpi.S(32), w, Dpi.S(24));
            _status.Width = filter.Width - Dpi.S(16);
        };

        foreach (var ex in QtyGroupCatalog.Exchanges)
        {
            _exchange.Items.Add(ex);
        }
        // The selection is set before SelectedIndexChanged is subscribed, so it triggers no load;
        // the first load comes from VisibleChanged. If "NSE" is not in the catalog, SelectedItem
        // stays null and later reads fall back to "NSE".
        _exchange.SelectedItem = "NSE";
        // Switching exchange drops any pending edit without saving, then reloads.
        _exchange.SelectedIndexChanged += async (_, _) => { _editing = false; StyleEdit(_edit, false); SetEditable(false); await LoadAsync(); };
        VisibleChanged += async (_, _) => { if (Visible) { await LoadAsync(); } };
    }

    private void BuildGrid()
    {
        // DoubleBuffered is non-public, so it is set through reflection to reduce redraw flicker;
        // ?. skips this if the property is not found.
        typeof(DataGridView).GetProperty("DoubleBuffered",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(_grid, true);

        _grid.Dock = DockStyle.Fill;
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
        _grid.Font = Theme.Ui(9f);
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = Color.FromArgb(236, 239, 244);

        var head = _grid.ColumnHeadersDefaultCellStyle;
        head.BackColor = Color.FromArgb(248, 249, 252);
        head.ForeColor = Color.FromArgb(90, 98, 112);
        head.Font = Theme.Ui(8.5f, FontStyle.Bold);
        head.SelectionBackColor = head.BackColor;

        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SCRIPT", FillWeight = 18, MinimumWidth = Dpi.S(110) });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Lot Size", FillWeight = 12, MinimumWidth = Dpi.S(80) });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Qty Max", FillWeight = 12, MinimumWidth = Dpi.S(80) });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Breakup Qty", FillWeight = 12, MinimumWidth = Dpi.S(90) });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Last Updated", FillWeight = 16, MinimumWidth = Dpi.S(130) });
        foreach (var c in new[] { 1, 2, 3 })
        {
            _grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns[c].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        // Must run after the columns are added, because SetEditable indexes columns 0 to 4.
        SetEditable(false);
    }

    private void SetEditable(bool on)
    {
        // Columns keep their own ReadOnly flags, so even with the grid editable only Qty Max and
        // Breakup Qty can be edited.
        _grid.ReadOnly = !on;
        _grid.Columns[0].ReadOnly = true;
        _grid.Columns[1].ReadOnly = true;
        _grid.Columns[2].ReadOnly = !on;
        _grid.Columns[3].ReadOnly = !on;
        _grid.Columns[4].ReadOnly = true;
    }

    private async Task ToggleEditAsync()
    {
        if (_editing)
        {
            await SaveAsync();
            return;
        }
        // Edit mode is refused on an empty grid, so a save never sends an empty map.
        if (_grid.Rows.Count == 0)
        {
            _status.ForeColor = Color.FromArgb(170, 30, 30);
            _status.Text = "No scripts to edit.";
            return;
        }
        _editing = true;
        SetEditable(true);
        StyleEdit(_edit, true);
        _status.ForeColor = Color.FromArgb(70, 70, 70);
        _status.Text = "Edit Qty Max / Breakup Qty, then Update.";
    }

    private async Task SaveAsync()
    {
        if (_busy)
        {
            return;
        }
        // Commits the cell being edited so that its typed text is included in the values read
        // below.
        _grid.EndEdit();
        var exchange = (_exchange.SelectedItem as string) ?? "NSE";
        var items = new List<(string Symbol, double Max, double Breakup)>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var symbol = Convert.ToString(row.Cells[0].Value) ?? "";
            var max = ParseN(row.Cells[2].Value);
            var breakup = ParseN(row.Cells[3].Value);
            // Rows with an empty symbol are skipped. A single non-numeric cell stops the whole
            // save before anything is sent, and edit mode stays on so the user can correct it.
            if (symbol.Length > 0)
            {
                if (max is null || breakup is null)
                {
                    _status.ForeColor = Color.FromArgb(170, 30, 30);
                    _status.Text = "Enter a number for " + symbol + ".";
                    return;
                }
                items.Add((symbol, max.Value, breakup.Value));
            }
        }

        if (_preview)
        {
            _editing = false;
            StyleEdit(_edit, false);
            SetEditable(false);
            _status.Text = "Updated."; // Demo only — nothing persists.
            return;
        }

        _busy = true;
        _status.ForeColor = Color.FromArgb(70, 70, 70);
        _status.Text = "Saving…";
        try
        {
            // Read the current detail settings and replace only this exchange's entry in both maps,
            // so the other exchanges are sent back unchanged.
            using var doc = await _api.GetJsonAsync("api/user/" + _user.Id.ToString(CultureInfo.InvariantCulture));
            // DetailOf returns a mutable copy, so every other key in detail_settings is sent back
            // as it was read.
            var detail = DetailOf(UserOf(doc.RootElement));
            var script = detail["script_quantity_settings"] as JsonObject ?? new JsonObject();
            script[exchange] = ToMapObject(items);
            detail["script_quantity_settings"] = script;
            var group = detail["group_quantity_settings"] as JsonObject ?? new JsonObject();
            group[exchange] = ToMapObject(items); // a node can't sit under two parents
            detail["group_quantity_settings"] = group;

            await _api.PutJsonAsync("api/user/" + _user.Id.ToString(CultureInfo.InvariantCulture),
                new { detail_settings = detail });
            // Uses the same format as TimeText, so saved and loaded times look the same.
            _when = DateTime.Now.ToString("M/d/yyyy h:mm tt", CultureInfo.InvariantCulture);
            foreach (DataGridViewRow row in _grid.Rows)
            {
                row.Cells[4].Value = _when;
            }
            _editing = false;
            StyleEdit(_edit, false);
            SetEditable(false);
            _status.ForeColor = Color.FromArgb(24, 150, 70);
            _status.Text = "Quantity settings updated.";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            _status.ForeColor = Color.FromArgb(170, 30, 30);
            // Edit mode stays on after a failure, so clicking Update again retries with the same
            // grid values.
            _status.Text = ex is ApiException api ? api.Message : "Cannot reach the server.";
        }
        finally
        {
            _busy = false;
            // The reload runs after _busy is cleared, so the grid matches the newly selected
            // exchange.
            if (exchange != ((_exchange.SelectedItem as string) ?? "NSE")) await LoadAsync();   // the exchange changed meanwhile
        }
    }

    private void Fill(IReadOnlyList<QtyRow> rows, QtyGroupDef group)
    {
        // Suspends layout so that clearing and re-adding rows is laid out once.
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        var index = 0;
        foreach (var r in rows)
        {
            var i = _grid.Rows.Add(r.Symbol, N3(r.Lot), N3(r.Max), N3(r.Breakup), _when);
            // Every second row gets a light grey background; index counts rows independently of
            // the index returned by Add.
            if (index % 2 == 1)
            {
                _grid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(245, 246, 248);
            }
            index++;
        }
        _grid.ClearSelection();
        _grid.ResumeLayout();
        _status.ForeColor = Color.FromArgb(70, 70, 70);
        // With no rows only the colour is reset, so the earlier status text stays.
        if (rows.Count > 0)
        {
            _status.Text = group.Label;
        }
    }

    /// <summary>
    /// Returns the same four rows whatever the exchange; each row gives symbol, lot size, max and
    /// breakup in that order.
    /// </summary>
    private static List<QtyRow> Sample(string exchange) =>
    [
        new("360ONE", 500, 250, 250), new("ABB", 125, 500, 500),
        new("ABCAPITAL", 3100, 2000, 2000), new("ADANIENT", 309, 500, 500),
    ];

    /// <summary>
    /// Entries in b replace entries in a, and keys are compared ignoring case, so "abb" in a and
    /// "ABB" in b end as one entry holding b's value. The copy constructor throws if a itself holds
    /// two keys that differ only in case.
    /// </summary>
    private static Dictionary<string, QtyLimit> Merge(Dictionary<string, QtyLimit> a, Dictionary<string, QtyLimit> b)
    {
        var map = new Dictionary<string, QtyLimit>(a, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in b)
        {
            map[kv.Key] = kv.Value;
        }
        return map;
    }

    /// <summary>
    /// Formats with three decimals in the invariant culture, e.g. 500 becomes "500.000".
    /// </summary>
    private static string N3(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty cell, null or text that is not a number gives null. NumberStyles.Float allows no
    /// group separators, so "1,500" also gives null.
    /// </summary>
    private static double? ParseN(object? value) =>
        double.TryParse(Convert.ToString(value), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;

    // ── `/api/user/{id}` parsing ──

    private static string Txt(JsonElement obj, string name) => obj.ValueKind == JsonValueKind.Object
        && obj.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.ToString(),
                _ => "",
            }
            : "";

    /// <summary>
    /// Returns a JSON number, or a string that parses as one, such as "12.5"; a missing property, a
    /// boolean or unparsable text gives 0.
    /// </summary>
    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v))
        {
            return 0;
        }
        return v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d
            : v.ValueKind == JsonValueKind.String
              && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    /// <summary>
    /// Looks for root.user first, then data.user, then data, and otherwise returns root itself.
    /// TryGetProperty throws unless root is a JSON object.
    /// </summary>
    private static JsonElement UserOf(JsonElement root)
    {
        if (root.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.Object)
        {
            return u;
        }
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
        {
            return data.TryGetProperty("user", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : data;
        }
        return root;
    }

    /// <summary>
    /// Re-parses the raw text into a JsonObject so it can be edited and still be used after the
    /// source JsonDocument is disposed. A missing or non-object detail_settings gives an empty
    /// object.
    /// </summary>
    private static JsonObject DetailOf(JsonElement person) =>
        person.ValueKind == JsonValueKind.Object
        && person.TryGetProperty("detail_settings", out var ds) && ds.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(ds.GetRawText()) as JsonObject ?? []
            : [];

    /// <summary>
    /// Symbols are upper-cased, so ("abb", 500, 250) becomes {"ABB":{"max":500,"breakup":250}}; a
    /// later symbol that differs only in case overwrites an earlier one.
    /// </summary>
    private static JsonObject ToMapObject(IEnumerable<(string Symbol, double Max, double Breakup)> rows)
    {
        var obj = new JsonObject();
        foreach (var (symbol, max, breakup) in rows)
        {
            obj[symbol.ToUpperInvariant()] = new JsonObject { ["max"] = max, ["breakup"] = breakup };
        }
        return obj;
    }

    /// <summary>
    /// Text is first read as UTC and converted to local time. Only if the invariant parse fails is
    /// it parsed again with the current culture and shown unchanged. A missing, non-string or
    /// unparsable value gives an empty string.
    /// </summary>
    private static string TimeText(JsonElement person)
    {
        if (person.TryGetProperty("updated_at", out var u))
        {
            var raw = u.ValueKind == JsonValueKind.String ? u.GetString() ?? "" : "";
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
            {
                return utc.ToLocalTime().ToString("M/d/yyyy h:mm tt", CultureInfo.InvariantCulture);
            }
            if (DateTime.TryParse(raw, out var local))
            {
                return local.ToString("M/d/yyyy h:mm tt", CultureInfo.InvariantCulture);
            }
        }
        return "";
    }

    private static Panel AttachSideFilter(Control page)
    {
        // A narrow strip with the word "Filter" drawn rotated 90° and centred across its width, 36
        // scaled units from the top.
        var strip = new Panel { Dock = DockStyle.Left, Width = Dpi.S(28), BackColor = Color.FromArgb(240, 241, 243) };
        strip.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var font = Theme.Ui(8.5f, FontStyle.Bold);
            using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.TranslateTransform(strip.Width / 2f, Dpi.S(36));
            g.RotateTransform(90);
            g.DrawString("Filter", font, Brushes.Black, 0, 0, fmt);
        };

        var inner = new Panel { Dock = DockStyle.Left, Width = Dpi.S(214), BackColor = Color.FromArgb(221, 221, 221) };
        var header = new Label
        {
            Text = "Filter", Dock = DockStyle.Top, Height = Dpi.S(22),
            TextAlign = ContentAlignment.MiddleCenter, Font = Theme.Ui(8.5f, FontStyle.Bold),
            BackColor = Color.FromArgb(232, 232, 232),
        };
        inner.Controls.Add(header);
        page.Controls.Add(inner);
        page.Controls.Add(strip);
        // Returns the inner panel; the caller places its controls with absolute bounds starting
        // below the 22-unit header.
        return inner;
    }

    /// <summary>
    /// Only the text depends on the editing state; colours, font and cursor are the same in both
    /// states.
    /// </summary>
    private static void StyleEdit(Button b, bool editing)
    {
        b.Text = editing ? "Update" : "Edit";
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = Color.FromArgb(173, 204, 50);
        b.ForeColor = Color.FromArgb(40, 50, 20);
        b.Font = Theme.Ui(8.5f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    private readonly record struct QtyRow(string Symbol, double Lot, double Max, double Breakup);
}
