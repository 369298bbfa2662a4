/*
 * Edits one user's brokerage settings for a single exchange at a time. ApplyAsync loads the
 * exchange's scripts into _rows, along with the user's own and parent brokerage maps, the first
 * time that exchange is applied. It then stamps the typed amount into either the turnover map or
 * the lot map, depending on the active tab, and PaintRows rebuilds the grid from _rows and those
 * maps. SaveAsync re-reads the user, replaces only detail_settings.brk_settings with the in-memory
 * maps, the mode, the exchange and the ticked ids, and PUTs it back. Apply must populate _rows
 * before Update will save anything, and both share the Busy flag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// Brk settings editor, exchange-scoped instead of per-symbol. Pick an
/// exchange, Apply loads that exchange's scripts with their lot size and the
/// stored brokerage, then type the Rs. per 1 lac to apply to the rows you tick
/// and press Update to save. Stored as
/// detail_settings.brk_settings.{mode, exchange, values, lot_values, selected}.
/// </summary>
public sealed class BrkSettingsPage : ReportPageBase
{
    /// <summary>
    /// One grid line. The grid row's Tag points back to this instance, so the cell click and
    /// painting handlers read and flip Checked here rather than in a cell value.
    /// </summary>
    private sealed class BrkRow
    {
        public string Id { get; init; } = "";
        public string Exchange { get; init; } = "";
        public string Script { get; init; } = "";
        public double Lot { get; init; }
        public bool Checked { get; set; }
    }

    /// <summary>
    /// The user being edited. Its Id builds the api/user/{id} path used by both the load and the
    /// save.
    /// </summary>
    private readonly UserListRow _focus;
    private readonly ComboBox _exchange = MakeCombo(false);
    private readonly TextBox _amount = new() { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
    private readonly Button _apply = new() { Text = "Apply" };
    private readonly Button _update = new() { Text = "Update" };
    private readonly Button _turnTab = new() { Text = "TURNOVER WISE SETTING" };
    private readonly Button _symTab = new() { Text = "SYMBOL WISE SETTING" };
    /// <summary>
    /// Model behind the grid. PaintRows clears and refills the grid from this list, so anything
    /// kept only in grid cells is lost on the next repaint.
    /// </summary>
    private readonly List<BrkRow> _rows = [];
    /// <summary>
    /// Case-insensitive maps from a key (id, symbol or symbol-exchange, as Stamp writes them) to
    /// the amount text. These two maps are the ones saved.
    /// </summary>
    private Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);      // brk_settings.values
    private Dictionary<string, string> _lotValues = new(StringComparer.OrdinalIgnoreCase);   // brk_settings.lot_values
    /// <summary>
    /// Parent amounts are read on load and shown in the Parent columns only. SaveAsync never writes
    /// them back.
    /// </summary>
    private Dictionary<string, string> _parentValues = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _parentLot = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// State of the header checkbox, which PaintCheck draws when the row index is negative. The
    /// click handlers keep it in step with the rows.
    /// </summary>
    private bool _headChecked;
    /// <summary>
    /// Selects which map Write stamps into and which mode string SaveAsync stores.
    /// </summary>
    private bool _symbolWise;

    protected override string ReportTitle => "Brk";
    protected override bool ShowExport => false;
    protected override int FilterWidthDip => 214;
    protected override int LabelWidthDip => 84;

    /// <summary>
    /// Column indices 0 to 7 are used directly by SetMode, the alignment loop and PaintCheck, so
    /// reordering these entries breaks them.
    /// </summary>
    protected override (string, float, int)[] ColumnDefs =>
    [
        ("", 3f, 32), ("Exchange", 8f, 72), ("Script", 14f, 110), ("Lot Size", 8f, 72),
        ("Turnover Wise Brk ( Rs. per 1/Lac )", 18f, 160),
        ("Parent Turnover Wise Brk ( Rs. per 1/Lac )", 18f, 170),
        ("Brk (Rs.)", 10f, 80), ("Parent Brk (Rs.)", 12f, 100)
    ];

    public BrkSettingsPage(ApiClient api, Session session, UserListRow focus) : base(api, session)
    {
        _focus = focus;
        AddField("Exchange :", _exchange);
        AddField("Brk Rs. 1/Lac :", _amount);
        StatusGap = 70;
        FilterPanel.Controls.Add(_apply);
        FilterPanel.Controls.Add(_update);
        // Places Apply and Update side by side above the given y, splitting the width minus an
        // 8-unit gap. For example, with fw 214 and S as identity, each button is (214-8)/2 = 103
        // wide.
        ExtraLayout = (y, fx, fw) =>
        {
            int half = (fw - S(8)) / 2;
            _apply.SetBounds(fx, y - S(38), half, S(26));
            _update.SetBounds(fx + half + S(8), y - S(38), half, S(26));
        };
        // The lines below index Grid columns and hide the base buttons, so they stay after Build.
        Build();
        ViewButton.Visible = false;
        ClearButton.Visible = false;
        Style(_apply, Color.FromArgb(34, 160, 64));
        Style(_update, Color.FromArgb(173, 204, 50), Color.FromArgb(40, 50, 20));
        _apply.Click += async (_, _) => await ApplyAsync();
        _update.Click += async (_, _) => await SaveAsync();

        SetItems(_exchange, RejectionData.KnownExchanges.ToList());
        // Preselects NSE when the list holds it, compared case-insensitively on the item text.
        // Otherwise nothing is selected and Apply asks for an exchange.
        object? nse = _exchange.Items.Cast<object>().FirstOrDefault(i => string.Equals(i.ToString(), "NSE", StringComparison.OrdinalIgnoreCase));
        if (nse != null) _exchange.SelectedItem = nse;

        Grid.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        foreach (int c in new[] { 3, 4, 5, 6, 7 }) Grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.CellPainting += PaintCheck;
        // A click in column 0 toggles that row. The header becomes ticked only when every row is
        // ticked, and it stays unticked for an empty list.
        Grid.CellClick += (_, e) =>
        {
            if (e.ColumnIndex != 0 || e.RowIndex < 0 || Grid.Rows[e.RowIndex].Tag is not BrkRow row) return;
            row.Checked = !row.Checked;
            _headChecked = _rows.Count > 0 && _rows.All(r => r.Checked);
            Grid.InvalidateColumn(0);
        };
        // A header click ticks or unticks all rows together. It is ignored while there are no
        // rows, so the header never shows ticked over an empty grid.
        Grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.ColumnIndex != 0 || _rows.Count == 0) return;
            _headChecked = !_headChecked;
            foreach (BrkRow r in _rows) r.Checked = _headChecked;
            Grid.InvalidateColumn(0);
        };

        var tabBar = new Panel { Dock = DockStyle.Top, Height = S(28), BackColor = Color.FromArgb(236, 238, 242) };
        StyleTab(_turnTab, true);
        StyleTab(_symTab, false);
        _turnTab.Click += (_, _) => SetMode(false);
        _symTab.Click += (_, _) => SetMode(true);
        tabBar.Controls.Add(_symTab);
        tabBar.Controls.Add(_turnTab);
        tabBar.Resize += (_, _) =>
        {
            _turnTab.SetBounds(S(4), S(2), S(188), S(24));
            _symTab.SetBounds(S(196), S(2), S(168), S(24));
        };

        // Grid is moved into a wrapper so the tab bar sits above it. tabBar is added after Grid,
        // so it is docked first and Fill takes the rest. BringToFront makes the wrapper dock last,
        // after the page's other docked panels.
        Controls.Remove(Grid);
        var gridWrap = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        Grid.Dock = DockStyle.Fill;
        gridWrap.Controls.Add(Grid);
        gridWrap.Controls.Add(tabBar);
        Controls.Add(gridWrap);
        gridWrap.BringToFront();
        // Sets the starting column visibility for turnover mode and shows a zero record count.
        SetMode(false);
        SetRecords(0);
    }

    /// <summary>
    /// Nothing loads when the page opens; the data appears only when Apply (or View) is pressed.
    /// </summary>
    protected override Task StartAsync() => Task.CompletedTask;
    protected override Task ViewAsync() => ApplyAsync();

    protected override void ClearFilters()
    {
        // Only the amount, rows and grid are cleared. The maps and the chosen exchange stay, and
        // the empty _rows makes the next Apply reload.
        _amount.Text = "";
        Grid.Rows.Clear();
        _rows.Clear();
        SetRecords(0);
        SetStatus("");
    }

    /// <summary>Switches between turnover wise and symbol wise editing. The
    /// columns switch with the mode.</summary>
    private void SetMode(bool symbolWise)
    {
        _symbolWise = symbolWise;
        StyleTab(_turnTab, !symbolWise);
        StyleTab(_symTab, symbolWise);
        // Symbol wise replaces the two turnover columns with Lot Size, Brk and Parent Brk.
        Grid.Columns[3].Visible = symbolWise;
        Grid.Columns[4].Visible = !symbolWise;
        Grid.Columns[5].Visible = !symbolWise;
        Grid.Columns[6].Visible = symbolWise;
        Grid.Columns[7].Visible = symbolWise;
        // Both maps are kept across a switch, so amounts typed in one mode survive switching tabs.
        // Only column visibility and the target of Write change.
        PaintRows();
    }

    private async Task ApplyAsync()
    {
        // Shared guard, so Apply and Update never run at the same time.
        if (Busy) return;
        string exchange = _exchange.SelectedItem as string ?? "";
        if (exchange.Length == 0) { SetStatus("Select exchange first.", true); return; }
        Busy = true;
        _apply.Enabled = false;
        SetStatus("Loading…");
        try
        {
            // Load only when no rows of this exchange are present; otherwise just
            // stamp the typed amount onto the ticked rows (all rows if none ticked).
            if (_rows.Count == 0 || !_rows.Any(r => r.Exchange.Equals(exchange, StringComparison.OrdinalIgnoreCase)))
                await LoadAsync(exchange);
            // The text is stored as typed, with no numeric check. Money later shows it with two
            // decimals if it parses, or unchanged if it does not.
            string typed = _amount.Text.Trim();
            if (typed.Length > 0)
            {
                // With none ticked, all rows are targets. For example, with three rows and nothing
                // ticked, typing 25 writes 25 under three keys for each row.
                IEnumerable<BrkRow> targets = _rows.Any(r => r.Checked) ? _rows.Where(r => r.Checked) : _rows;
                foreach (BrkRow row in targets) Write(row, typed);
            }
            PaintRows();
            SetRecords(_rows.Count);
            SetStatus(_rows.Count == 0 ? "No scripts in this exchange." : "");
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
        finally { Busy = false; _apply.Enabled = true; }
    }

    private async Task LoadAsync(string exchange)
    {
        // Clearing first means a user without stored settings, or Preview mode, ends with empty
        // maps rather than the previous exchange's values.
        _values.Clear(); _lotValues.Clear();
        _parentValues.Clear(); _parentLot.Clear();
        if (Preview)
        {
            _rows.Clear();
            _rows.AddRange(Sample(exchange));
            return;
        }

        // Stored values and the parent's, from the user's detail settings.
        using (JsonDocument person = await Api.GetJsonAsync("api/user/" + _focus.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)))
        {
            // The parent maps sit on the user object itself, while the user's own values sit under
            // detail_settings.brk_settings. If that path is missing, the own maps stay empty.
            JsonElement user = UserOf(person.RootElement);
            _parentValues = Map(user, "parent_brk_values");
            _parentLot = Map(user, "parent_lot_values");
            if (user.TryGetProperty("detail_settings", out JsonElement d) && d.ValueKind == JsonValueKind.Object
                && d.TryGetProperty("brk_settings", out JsonElement b) && b.ValueKind == JsonValueKind.Object)
            {
                _values = Map(b, "values");
                _lotValues = Map(b, "lot_values");
            }
        }

        // The exchange's scripts, taken from the market catalogue.
        string url = "api/market/live?watchlist=0&slim=1&settings_tab=1&include_sgx=1&limit=8000"
                   + "&category=" + Uri.EscapeDataString(exchange);
        using JsonDocument doc = await Api.GetJsonAsync(url);
        // Tracks symbol-exchange keys already added, for the de-duplication below.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _rows.Clear();
        // Rows are rebuilt from scratch, so the header tick is reset to match them.
        _headChecked = false;   // the new rows start unticked
        if (doc.RootElement.TryGetProperty("data", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (JsonElement sc in arr.EnumerateArray())
            {
                // An id is kept only when it is an integer in the JSON. Rows without one get no id
                // key in Stamp and are left out of the saved selected list.
                string id = sc.TryGetProperty("id", out JsonElement idEl) && idEl.TryGetInt64(out long idv)
                    ? idv.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                string symbol = Txt(sc, "symbol").ToUpperInvariant();
                if (symbol.Length == 0) continue;
                string cat = Txt(sc, "category");
                // The category field is preferred over exchange. A script that carries neither is
                // kept, and it is labelled with the requested exchange.
                string ex = cat.Length > 0 ? cat : Txt(sc, "exchange");
                if (ex.Length > 0 && !ex.Equals(exchange, StringComparison.OrdinalIgnoreCase)) continue;
                // One catalogue can hold the same symbol more than once.
                string key = symbol + "-" + exchange;
                // The first occurrence of a symbol wins, along with its id and lot size. Later
                // duplicates are skipped.
                if (!seen.Add(key)) continue;
                _rows.Add(new BrkRow { Id = id, Exchange = exchange, Script = symbol, Lot = Num(sc, "lot_size") });
            }
        // Sorting by script gives a stable alphabetical grid whatever order the catalogue returns.
        _rows.Sort((a, b) => string.Compare(a.Script, b.Script, StringComparison.OrdinalIgnoreCase));
    }

    private async Task SaveAsync()
    {
        if (Busy) return;
        // Saving with no rows is refused, so Apply has to run first.
        if (_rows.Count == 0) { SetStatus("Apply an exchange first.", true); return; }
        Busy = true;
        _update.Enabled = false;
        SetStatus("Saving…");
        try
        {
            if (Preview) { SetStatus("Brk setting updated."); return; }
            using JsonDocument doc = await Api.GetJsonAsync("api/user/" + _focus.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            JsonObject detail = DetailOf(UserOf(doc.RootElement));
            JsonObject brk = detail["brk_settings"] as JsonObject ?? new JsonObject();
            brk["mode"] = _symbolWise ? "lot" : "turnover";
            // Falls back to NSE when nothing is selected.
            brk["exchange"] = _exchange.SelectedItem as string ?? "NSE";
            // Both maps are written whatever the mode. The mode string above only records which
            // tab was active.
            brk["values"] = ToObj(_values);
            brk["lot_values"] = ToObj(_lotValues);
            var selected = new JsonObject();
            // Saves the ids of ticked rows as id: true. Ticked rows without an id are omitted.
            foreach (BrkRow r in _rows.Where(r => r.Checked && r.Id.Length > 0)) selected[r.Id] = true;
            brk["selected"] = selected;
            detail["brk_settings"] = brk;
            // The request body carries detail_settings only.
            await Api.PutJsonAsync("api/user/" + _focus.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), new { detail_settings = detail });
            SetStatus("Brk setting updated.");
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
        finally { Busy = false; _update.Enabled = true; }
    }

    /// <summary>Writes the typed amount for one script under the mode being
    /// edited, keyed by the script id, the symbol and symbol-exchange.</summary>
    private void Write(BrkRow row, string amount)
    {
        // The mode decides the map, so the same typed amount means turnover Rs. per 1 lac in one
        // tab and a lot-wise amount in the other.
        Stamp(_symbolWise ? _lotValues : _values, row, amount);
    }

    private static void Stamp(Dictionary<string, string> map, BrkRow row, string amount)
    {
        // For a row with Id 2, Script ABB and Exchange NSE, an amount of 25 sets the keys "2",
        // "ABB" and "ABB-NSE". The bare symbol key can also match the same symbol on another
        // exchange through Lookup's last fallback.
        if (row.Id.Length > 0) map[row.Id] = amount;
        map[row.Script] = amount;
        map[row.Script + "-" + row.Exchange] = amount;
    }

    /// <summary>The amount stored for a script, empty when none is stored.</summary>
    private string Lookup(Dictionary<string, string> map, BrkRow row)
    {
        // Keys are tried in the order id, symbol-exchange, symbol, and the first non-empty value
        // wins. An empty id is skipped.
        foreach (string key in new[] { row.Id, row.Script + "-" + row.Exchange, row.Script })
            if (key.Length > 0 && map.TryGetValue(key, out string? v) && v.Length > 0) return v;
        return "";
    }

    private void PaintRows()
    {
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        int n = 0;
        foreach (BrkRow row in _rows)
        {
            // All four amount columns are filled every time. SetMode only hides the ones that do
            // not belong to the current mode.
            string brokerage = Money(Lookup(_values, row));
            string parentBrokerage = Money(Lookup(_parentValues, row));
            string lotBrokerage = Money(Lookup(_lotValues, row));
            string parentLot = Money(Lookup(_parentLot, row));
            // The lot size always shows three decimals, for example 500 becomes "500.000".
            int idx = Grid.Rows.Add("", row.Exchange, row.Script, row.Lot.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                brokerage, parentBrokerage, lotBrokerage, parentLot);
            Grid.Rows[idx].Tag = row;
            // Every second row is shaded for readability.
            if (n++ % 2 == 1) Grid.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(245, 246, 248);
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
        // Column 0 is repainted so the checkboxes reflect the rebuilt rows and the header state.
        Grid.InvalidateColumn(0);
    }

    private void PaintCheck(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Draws a checkbox in column 0 for both the header (row index -1, using _headChecked) and
        // each row (using its BrkRow).
        if (e.ColumnIndex != 0 || e.Graphics == null) return;
        e.PaintBackground(e.CellBounds, true);
        bool check = e.RowIndex >= 0
            ? Grid.Rows[e.RowIndex].Tag is BrkRow r && r.Checked
            : _headChecked;
        int size = S(13);
        // The 13-unit box is centred in the cell.
        var box = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - size) / 2, e.CellBounds.Y + (e.CellBounds.Height - size) / 2, size, size);
        ControlPaint.DrawCheckBox(e.Graphics, box, check ? ButtonState.Checked : ButtonState.Normal);
        // Marks the cell handled so the default painting does not draw over the checkbox.
        e.Handled = true;
    }

    /// <summary>
    /// Fixed rows used in Preview mode instead of the catalogue call.
    /// </summary>
    private static List<BrkRow> Sample(string exchange) =>
    [
        new() { Id = "1", Exchange = exchange, Script = "360ONE", Lot = 500 },
        new() { Id = "2", Exchange = exchange, Script = "ABB", Lot = 125 },
        new() { Id = "3", Exchange = exchange, Script = "ABCAPITAL", Lot = 3100 }
    ];

    /// <summary>
    /// For example, "25" becomes "25.00", "abc" is returned unchanged, and "" stays "".
    /// </summary>
    private static string Money(string raw)
    {
        if (raw.Length == 0) return "";
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double d)) return raw;
        return d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Entries with an empty key or value are dropped, and values are stored as JSON strings.
    /// </summary>
    private static JsonObject ToObj(Dictionary<string, string> map)
    {
        var o = new JsonObject();
        foreach (KeyValuePair<string, string> kv in map)
            if (kv.Key.Length > 0 && kv.Value.Length > 0) o[kv.Key] = kv.Value;
        return o;
    }

    /// <summary>
    /// Numbers keep their JSON text and strings are taken as they are. Other kinds and empty values
    /// are dropped, and a missing or non-object property gives an empty map.
    /// </summary>
    private static Dictionary<string, string> Map(JsonElement obj, string name)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement v)
            || v.ValueKind != JsonValueKind.Object) return map;
        foreach (JsonProperty p in v.EnumerateObject())
        {
            string val = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString() ?? "",
                JsonValueKind.Number => p.Value.ToString(),
                _ => ""
            };
            if (val.Length > 0) map[p.Name] = val;
        }
        return map;
    }

    /// <summary>Returns the nested user object when the response wraps it,
    /// otherwise the root itself.</summary>
    private static JsonElement UserOf(JsonElement root)
        => root.TryGetProperty("user", out JsonElement u) && u.ValueKind == JsonValueKind.Object ? u : root;

    /// <summary>
    /// Copies detail_settings through its raw text into a mutable JsonObject that SaveAsync can
    /// edit and send. When it is missing, an empty object is returned and only brk_settings gets
    /// sent.
    /// </summary>
    private static JsonObject DetailOf(JsonElement person)
    {
        if (person.TryGetProperty("detail_settings", out JsonElement d) && d.ValueKind == JsonValueKind.Object)
            return JsonNode.Parse(d.GetRawText()) as JsonObject ?? new JsonObject();
        return new JsonObject();
    }

    /// <summary>
    /// Returns string values as they are and numbers as their JSON text. Anything else, or a
    /// missing property, gives "".
    /// </summary>
    private static string Txt(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement v)) return "";
        return v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.ToString(), _ => "" };
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string. Anything else gives 0, which shows as a lot size
    /// of 0.000.
    /// </summary>
    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)) return d;
        return v.ValueKind == JsonValueKind.String
               && double.TryParse(v.GetString(),
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out double p) ? p : 0;
    }

    /// <summary>
    /// White text is used unless another fore colour is passed in.
    /// </summary>
    private static void Style(Button b, Color back, Color? fore = null)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = back;
        b.ForeColor = fore ?? Color.White;
        b.Font = Theme.Ui(8.5f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// The active tab is drawn green with white text, and the inactive tab grey.
    /// </summary>
    private static void StyleTab(Button b, bool on)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.Font = Theme.Ui(8f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        b.BackColor = on ? Color.FromArgb(46, 160, 70) : Color.FromArgb(214, 220, 228);
        b.ForeColor = on ? Color.White : Color.FromArgb(40, 44, 50);
    }

}
