/*
 * Shows one exchange's scripts in a grid, taken from the live market endpoint, and merges in
 * per-script trade attributes and reverse delays from a stored settings object keyed by script id.
 * ViewAsync loads the settings, then the scripts, and builds ScriptRow objects. Show puts these
 * into both _rows and the grid, and each grid row's Tag points back at its ScriptRow. Saving an
 * attribute writes into _attributes and posts a ban flag per row; the delay buttons copy the typed
 * delay into rows and then into _delays, and both paths post the two maps back whole. The Busy
 * flag keeps loads and saves from overlapping, and Preview mode uses sample rows and never writes
 * to the server.
 */
using System.Globalization;
using System.Linq;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// Script Master — lists an exchange's scripts, marks a Trade Attribute
/// (Not Applicable / Fully / Close), allows or blocks trading per script (Allow Trade?),
/// and sets a reverse delay in minutes.
/// </summary>
public sealed class ScriptMasterPage : ReportPageBase
{
    /// <summary>
    /// Index 0, "Not Applicable", is what ClearFilters selects, and SaveAttributeAsync reads it as
    /// "leave the attribute unchanged".
    /// </summary>
    private static readonly string[] Attributes = { "Not Applicable", "Fully", "Close" };

    /// <summary>
    /// When true, the constructor preselects NSE and StartAsync does not load on its own, so rows
    /// appear only after View is clicked.
    /// </summary>
    private readonly bool _userDetails;

    private readonly ComboBox _exchange = MakeCombo(false);
    private readonly TextBox _search = new() { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
    private readonly ComboBox _attribute = MakeCombo(false);
    /// <summary>
    /// Leaving this radio checked makes SaveAttributeAsync skip the ban request for every row.
    /// </summary>
    private readonly RadioButton _na = new() { Text = "Not Applicable", Checked = true, BackColor = Color.Transparent };
    private readonly RadioButton _yes = new() { Text = "Yes", BackColor = Color.Transparent };
    private readonly RadioButton _no = new() { Text = "No", BackColor = Color.Transparent };
    private readonly TextBox _delay = new() { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
    private readonly Button _save = new() { Text = "Save" };
    private readonly Button _apply = new() { Text = "Apply" };
    private readonly Button _update = new() { Text = "Update" };
    private readonly Button _all = new() { Text = "Update To All" };
    private readonly Label _attrHead;
    private readonly Label _attrLabel;
    private readonly Label _delayHead;
    private readonly Label _allowLabel;
    private readonly Label _delayLabel;

    /// <summary>
    /// Holds the rows in grid order, and only Show replaces it; the per-row Checked state lives
    /// here, not in grid cells.
    /// </summary>
    private readonly List<ScriptRow> _rows = new();
    /// <summary>
    /// Drives the header checkbox that PaintCheck draws; a row click sets it true only when every
    /// row is checked.
    /// </summary>
    private bool _headChecked;

    /// <summary>
    /// Keyed by script id, case-insensitive; LoadSettingsAsync replaces it whole, and SaveMapsAsync
    /// posts it whole.
    /// </summary>
    private Dictionary<string, string> _attributes =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Delay text per script id, loaded and saved together with _attributes.
    /// </summary>
    private Dictionary<string, string> _delays =
        new(System.StringComparer.OrdinalIgnoreCase);

    protected override string ReportTitle => "Script Master";
    protected override bool ShowExport => false;
    protected override int FilterWidthDip => 214;
    protected override int LabelWidthDip => 84;

    /// <summary>
    /// Column order is relied on by index: 0 is the drawn checkbox, 4 is lot, 5 is attribute and 7
    /// is delay, and Show's Rows.Add passes values in this same order.
    /// </summary>
    protected override (string, float, int)[] ColumnDefs =>
        new[]
        {
            ("", 3f, 36), ("Exchange", 9f, 84), ("Script", 12f, 110), ("Expiry Date", 10f, 100),
            ("LotSize", 8f, 72), ("Trade Attribute", 11f, 110), ("Allow Trade", 9f, 90),
            ("Reverse Delay (Min)", 12f, 120),
        };

    public ScriptMasterPage(ApiClient api, Session session, bool userDetails = false) : base(api, session)
    {
        _userDetails = userDetails;
        _attrHead = Head("Trade Attribute Settings");
        _attrLabel = Lab("Trade Attribute :");
        _delayHead = Head("Trade Delay");
        _allowLabel = Lab("Allow Trade? :");
        _delayLabel = Lab("Reverse Delay (Min) :");

        AddField("Exchange :", _exchange);
        AddField("Search :", _search);
        StatusGap = 340;

        var view = new Button { Text = "View" };
        Style(view, Color.FromArgb(34, 160, 64), Color.White);
        foreach (var c in new Control[]
        {
            view, _attrHead, _attrLabel, _attribute, _allowLabel, _na, _yes, _no, _save,
            _delayHead, _delayLabel, _delay, _apply, _update, _all,
        })
        {
            FilterPanel.Controls.Add(c);
        }
        view.Click += async (_, _) => await ViewAsync();
        // Places the green View button 38 scaled units above the given y, then lets Place stack
        // the settings controls from y downward.
        ExtraLayout = (y, fx, fw) =>
        {
            view.SetBounds(fx, y - S(38), fw, S(26));
            Place(y, fx, fw);
        };
        Build();
        // The base page's View and Clear buttons are hidden, and the green View button added above
        // calls ViewAsync in their place.
        ViewButton.Visible = false;
        ClearButton.Visible = false;

        Style(_save, Color.FromArgb(255, 128, 0), Color.White);
        Style(_apply, Color.FromArgb(34, 160, 64), Color.White);
        Style(_update, Color.FromArgb(34, 160, 64), Color.White);
        Style(_all, Color.FromArgb(32, 122, 214), Color.White);
        _save.Click += async (_, _) => await SaveAttributeAsync();
        _apply.Click += (_, _) => ApplyDelay(false);
        _update.Click += async (_, _) => await SaveDelayAsync(false);
        _all.Click += async (_, _) => await SaveDelayAsync(true);

        // OTHERS comes first, so index 0 (what ClearFilters selects) matches the fallback
        // ViewAsync uses when nothing is selected.
        SetItems(_exchange, new[] { "OTHERS" }.Concat(RejectionData.KnownExchanges).ToArray());
        SetItems(_attribute, Attributes);
        // The NSE match ignores case; if no such item exists, the selection stays as SetItems left
        // it.
        if (_userDetails && _exchange.Items.Cast<object>().FirstOrDefault(
            i => string.Equals(i.ToString(), "NSE", System.StringComparison.OrdinalIgnoreCase)) is { } nse)
        {
            _exchange.SelectedItem = nse;
        }
        Grid.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        Grid.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.Columns[7].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.CellPainting += PaintCheck;
        Grid.CellClick += (_, e) =>
        {
            // Only data-row clicks in column 0 toggle; the header row (index -1) is handled by
            // ColumnHeaderMouseClick.
            if (e.ColumnIndex != 0 || e.RowIndex < 0 || Grid.Rows[e.RowIndex].Tag is not ScriptRow row) return;
            row.Checked = !row.Checked;
            // For example, with 3 rows and 2 already checked, checking the third turns the header
            // box on, and unchecking any row turns it off again.
            _headChecked = _rows.Count > 0 && _rows.All(r => r.Checked);
            Grid.InvalidateColumn(0);
        };
        Grid.ColumnHeaderMouseClick += (_, e) =>
        {
            // Flips the header state and forces every row to match it, whatever mix of checks was
            // there before.
            if (e.ColumnIndex != 0 || _rows.Count == 0) return;
            _headChecked = !_headChecked;
            foreach (var r in _rows) r.Checked = _headChecked;
            Grid.InvalidateColumn(0);
        };

        if (Preview) Show(Sample());
    }

    protected override Task StartAsync()
    {
        // In user-details mode nothing loads until View is clicked; otherwise the scripts load at
        // once.
        if (_userDetails) return Task.CompletedTask;
        if (Preview) Show(Sample());
        return ViewAsync();
    }

    protected override async Task ViewAsync()
    {
        // A second request while one is running returns silently; the finally block clears Busy,
        // including on the early preview return.
        if (Busy) return;
        Busy = true;
        SetStatus("Loading…", false);
        var exchange = _exchange.SelectedItem as string ?? "OTHERS";
        var search = _search.Text.Trim();
        try
        {
            if (Preview)
            {
                // In preview only OTHERS has sample rows, and every other exchange shows an empty
                // grid.
                var sample = string.Equals(exchange, "OTHERS", System.StringComparison.OrdinalIgnoreCase)
                    ? Sample() : new List<ScriptRow>();
                if (search.Length > 0)
                    sample = sample.Where(r => r.Script.Contains(search, System.StringComparison.OrdinalIgnoreCase)).ToList();
                Show(sample);
                SetStatus("", false);
                return;
            }
            // Settings load before the rows are built, so the attribute and delay lookups below
            // see current maps; a network failure here leaves the grid as it was.
            await LoadSettingsAsync();
            var query = "api/market/live?watchlist=0&slim=0&include_sgx=1&limit=8000&category="
                        + System.Uri.EscapeDataString(exchange);
            using var document = await Api.GetJsonAsync(query);
            var list = new List<ScriptRow>();
            if (document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var row in data.EnumerateArray())
                {
                    // The id is kept only when it reads as a 64-bit integer; otherwise it is
                    // empty, and such rows are shown but skipped by both save paths.
                    var id = row.TryGetProperty("id", out var idEl) && idEl.TryGetInt64(out var whole)
                        ? whole.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                    var symbol = Txt(row, "symbol");
                    // Case-insensitive substring match on the symbol, so "nas" keeps "NASDAQ".
                    if (search.Length > 0 && !symbol.Contains(search, System.StringComparison.OrdinalIgnoreCase)) continue;
                    var category = Txt(row, "category");
                    // Category wins over exchange; a row is kept when both are empty or when the
                    // value equals the selected exchange, ignoring case.
                    var exch = category.Length > 0 ? category : Txt(row, "exchange");
                    if (exch.Length > 0 && !exch.Equals(exchange, System.StringComparison.OrdinalIgnoreCase)) continue;
                    // Counts as banned for JSON true or a non-zero integer; false, 0, strings or a
                    // missing field leave the script allowed.
                    var banned = row.TryGetProperty("trade_banned", out var banEl)
                        && (banEl.ValueKind == System.Text.Json.JsonValueKind.True
                            || banEl.ValueKind == System.Text.Json.JsonValueKind.Number && banEl.TryGetInt32(out var bn) && bn != 0);
                    // Lot is shown with three decimals (50 becomes "50.000", missing becomes
                    // "0.000"); a missing or empty stored value defaults the attribute to "Fully"
                    // and the delay to "1".
                    list.Add(new ScriptRow
                    {
                        Id = id,
                        Exchange = exchange,
                        Script = symbol,
                        Expiry = Expiry(Txt(row, "expiry")),
                        Lot = Num(row, "lot_size").ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                        Attribute = _attributes.TryGetValue(id, out var a) && a.Length > 0 ? a : "Fully",
                        Allow = banned ? "No" : "Yes",
                        Delay = _delays.TryGetValue(id, out var d) && d.Length > 0 ? d : "1",
                    });
                }
            }
            list.Sort((a, b) => string.Compare(a.Script, b.Script, System.StringComparison.OrdinalIgnoreCase));
            Show(list);
            SetStatus(list.Count == 0 ? "No scripts in this exchange." : "", false);
        }
        catch (System.Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), true);
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Resets the exchange to OTHERS, the attribute to Not Applicable and the allow radio to Not
    /// Applicable, but leaves the grid's rows in place.
    /// </summary>
    protected override void ClearFilters()
    {
        _search.Text = "";
        _delay.Text = "";
        if (_exchange.Items.Count > 0) _exchange.SelectedIndex = 0;
        if (_attribute.Items.Count > 0) _attribute.SelectedIndex = 0;
        _na.Checked = true;
        SetStatus("", false);
    }

    /// <summary>
    /// Returns false when the delay box is blank, which also stops SaveDelayAsync; the text is
    /// copied as typed, without any number check.
    /// </summary>
    private bool ApplyDelay(bool all)
    {
        var delay = _delay.Text.Trim();
        if (delay.Length == 0)
        {
            SetStatus("Enter reverse delay first.", true);
            return false;
        }
        // With all=false the checked rows are used, or every row when none is checked, so Apply
        // with no checks changes every row.
        var targets = all ? _rows : _rows.Any(r => r.Checked) ? _rows.Where(r => r.Checked).ToList() : _rows;
        foreach (var r in targets) r.Delay = delay;
        // Passes a copy because Show clears _rows before adding the given rows; passing _rows
        // itself would empty the grid.
        Show(_rows.ToList());
        SetStatus("", false);
        return true;
    }

    private async Task SaveAttributeAsync()
    {
        if (Preview) return;
        // Targets the checked rows, or every row when none is checked; an empty grid gives zero
        // targets and the message below.
        var targets = _rows.Any(r => r.Checked) ? _rows.Where(r => r.Checked).ToList() : _rows.ToList();
        if (targets.Count == 0)
        {
            SetStatus("View an exchange first.", true);
            return;
        }
        var attr = _attribute.SelectedItem as string ?? "Not Applicable";
        // An empty string means the Not Applicable radio, so no ban change is made.
        var allow = _yes.Checked ? "Yes" : _no.Checked ? "No" : "";
        if (Busy) return;
        Busy = true;
        SetStatus("Saving…", false);
        try
        {
            foreach (var row in targets)
            {
                // Not Applicable keeps each row's attribute, and rows without an id are skipped.
                if (attr != "Not Applicable" && row.Id.Length > 0)
                {
                    _attributes[row.Id] = attr;
                    row.Attribute = attr;
                }
                if (allow.Length > 0 && row.Id.Length > 0)
                {
                    // One request per row, sent in sequence; a network failure partway leaves
                    // earlier rows already changed on the server and skips SaveMapsAsync, while
                    // _attributes already holds the new values in memory.
                    await Api.PostJsonAsync($"api/market/script/{row.Id}/ban", new { banned = allow == "No" });
                    row.Allow = allow;
                }
            }
            // The maps are posted once, after all the per-row ban requests.
            await SaveMapsAsync();
            Show(_rows.ToList());
            SetStatus("Trade attribute saved.", false);
        }
        catch (System.Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), true);
        }
        finally { Busy = false; }
    }

    private async Task SaveDelayAsync(bool all)
    {
        if (Preview) return;
        // ApplyDelay has already updated the rows and the grid before the Busy check below.
        if (!ApplyDelay(all)) return;   // nothing to save without a delay
        if (Busy) return;
        Busy = true;
        SetStatus("Saving…", false);
        try
        {
            // Copies the delay of every row with an id, not just the targets, so default "1"
            // values shown for scripts with no stored delay are stored as "1" too.
            foreach (var row in _rows)
            {
                if (row.Id.Length > 0 && row.Delay.Length > 0) _delays[row.Id] = row.Delay;
            }
            await SaveMapsAsync();
            SetStatus(all ? "Delay updated on all scripts." : "Delay updated.", false);
        }
        catch (System.Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), true);
        }
        finally { Busy = false; }
    }

    private async Task LoadSettingsAsync()
    {
        // Accepts the settings under either "data" or "value"; if neither is an object, the
        // current maps are kept, but an object without the inner maps replaces them with empty
        // ones.
        using var document = await Api.GetJsonAsync("api/settings/script_master");
        var root = document.RootElement;
        // A default JsonElement has ValueKind Undefined, so the object check below fails and the
        // method returns.
        var node = root.TryGetProperty("data", out var d) ? d
            : root.TryGetProperty("value", out var v) ? v : default;
        if (node.ValueKind != System.Text.Json.JsonValueKind.Object) return;
        _attributes = Map(node, "attributes");
        _delays = Map(node, "delays");
    }

    private async Task SaveMapsAsync()
    {
        // Posted under "value", one of the two wrappers LoadSettingsAsync accepts.
        await Api.PostJsonAsync("api/settings/script_master",
            new { value = new { attributes = _attributes, delays = _delays } });
    }

    /// <summary>
    /// Also resets the header checkbox; the rows keep their own Checked flags, so a re-shown row
    /// that was checked stays checked.
    /// </summary>
    private void Show(List<ScriptRow> rows)
    {
        _rows.Clear();
        _rows.AddRange(rows);
        _headChecked = false;
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            // The first cell stays empty because PaintCheck draws the checkbox over it.
            var index = Grid.Rows.Add("", r.Exchange, r.Script, r.Expiry, r.Lot, r.Attribute, r.Allow, r.Delay);
            Grid.Rows[index].Tag = r;
            // Fully is drawn green and Close orange; any other attribute keeps the default color.
            if (r.Attribute.Equals("Fully", System.StringComparison.OrdinalIgnoreCase))
                Grid.Rows[index].Cells[5].Style.ForeColor = Color.FromArgb(30, 150, 60);
            else if (r.Attribute.Equals("Close", System.StringComparison.OrdinalIgnoreCase))
                Grid.Rows[index].Cells[5].Style.ForeColor = Color.FromArgb(200, 120, 0);
        }
        Grid.ClearSelection();
        Grid.InvalidateColumn(0);
    }

    /// <summary>
    /// Stacks the settings controls downward from y using scaled offsets; the three allow radios
    /// sit in 20-unit slots inside a 66-unit step.
    /// </summary>
    private void Place(int y, int fx, int fw)
    {
        var labelH = S(24);
        var width = FilterPanel.Width;
        _attrHead.SetBounds(0, y, width, S(22));
        y += S(28);
        _attrLabel.SetBounds(S(2), y, S(LabelWidthDip), labelH);
        _attribute.SetBounds(fx, y, fw, labelH);
        y += S(30);
        _allowLabel.SetBounds(S(2), y, S(LabelWidthDip), S(22));
        _na.SetBounds(fx, y, fw, S(20));
        _yes.SetBounds(fx, y + S(20), fw, S(20));
        _no.SetBounds(fx, y + S(40), fw, S(20));
        y += S(66);
        _save.SetBounds(fx, y, System.Math.Min(fw, S(88)), S(26));
        y += S(36);
        _delayHead.SetBounds(0, y, width, S(22));
        y += S(28);
        _delayLabel.SetBounds(S(2), y, S(LabelWidthDip), labelH);
        _delay.SetBounds(fx, y, fw, labelH);
        y += S(34);
        // With fw = 200 and a scale of 1, halfW is (200 - 8) / 2 = 96, so Update starts at fx +
        // 104.
        var halfW = (fw - S(8)) / 2;
        _apply.SetBounds(fx, y, halfW, S(26));
        _update.SetBounds(fx + halfW + S(8), y, halfW, S(26));
        y += S(34);
        _all.SetBounds(fx, y, fw, S(26));
    }

    /// <summary>
    /// Draws column 0 for both data rows and the header (RowIndex -1), and sets Handled so the
    /// default cell painting does not run.
    /// </summary>
    private void PaintCheck(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.ColumnIndex != 0 || e.Graphics is null) return;
        e.PaintBackground(e.CellBounds, true);
        bool check;
        if (e.RowIndex >= 0)
        {
            check = Grid.Rows[e.RowIndex].Tag is ScriptRow r && r.Checked;
        }
        else
        {
            check = _headChecked;
        }
        var size = S(13);
        // Centers the 13-unit box; in a 36-wide cell at scale 1 the left offset is (36 - 13) / 2 =
        // 11 with integer division.
        var box = new Rectangle(
            e.CellBounds.X + (e.CellBounds.Width - size) / 2,
            e.CellBounds.Y + (e.CellBounds.Height - size) / 2, size, size);
        ControlPaint.DrawCheckBox(e.Graphics, box,
            check ? ButtonState.Checked : ButtonState.Normal);
        e.Handled = true;
    }

    /// <summary>
    /// Sample rows have no Id, so even outside Preview they could not be saved.
    /// </summary>
    private static List<ScriptRow> Sample() =>
        new()
        {
            new ScriptRow { Exchange = "OTHERS", Script = "DOW", Expiry = "12/18/2026", Lot = "1.000", Attribute = "Fully", Allow = "Yes", Delay = "1" },
            new ScriptRow { Exchange = "OTHERS", Script = "NASDAQ", Expiry = "12/18/2026", Lot = "0.000", Attribute = "Fully", Allow = "Yes", Delay = "1" },
            new ScriptRow { Exchange = "OTHERS", Script = "S & P", Expiry = "12/18/2026", Lot = "0.000", Attribute = "Fully", Allow = "Yes", Delay = "1" },
        };

    /// <summary>
    /// Parses with the invariant culture and rewrites the date as M/d/yyyy, so "2026-12-18" becomes
    /// "12/18/2026"; text that does not parse is returned unchanged.
    /// </summary>
    private static string Expiry(string raw)
    {
        if (raw.Length == 0) return "";
        return System.DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var date)
            ? date.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture) : raw;
    }

    /// <summary>
    /// Keeps string and number values of the named inner object, numbers as raw JSON text (5
    /// becomes "5"); empty strings and other kinds are dropped, and a missing or non-object inner
    /// value gives an empty map.
    /// </summary>
    private static Dictionary<string, string> Map(System.Text.Json.JsonElement obj, string name)
    {
        var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        if (!obj.TryGetProperty(name, out var inner) || inner.ValueKind != System.Text.Json.JsonValueKind.Object) return map;
        foreach (var prop in inner.EnumerateObject())
        {
            var text = prop.Value.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => prop.Value.GetString() ?? "",
                System.Text.Json.JsonValueKind.Number => prop.Value.ToString(),
                _ => "",
            };
            if (text.Length > 0) map[prop.Name] = text;
        }
        return map;
    }

    /// <summary>
    /// Applies the same string-or-number rule to one property; a non-object, a missing property or
    /// any other kind gives "".
    /// </summary>
    private static string Txt(System.Text.Json.JsonElement obj, string name) =>
        obj.ValueKind == System.Text.Json.JsonValueKind.Object && obj.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => v.GetString() ?? "",
                System.Text.Json.JsonValueKind.Number => v.ToString(),
                _ => "",
            } : "";

    /// <summary>
    /// Reads a JSON number, or a string parsed with the invariant culture ("75" becomes 75);
    /// anything else, or a missing property, gives 0.
    /// </summary>
    private static double Num(System.Text.Json.JsonElement obj, string name)
    {
        if (obj.ValueKind != System.Text.Json.JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetDouble(out var n)) return n;
        return v.ValueKind == System.Text.Json.JsonValueKind.String
                 && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                     System.Globalization.CultureInfo.InvariantCulture, out var p)
            ? p : 0;
    }

    private static Label Head(string text) => new()
    {
        Text = text,
        TextAlign = ContentAlignment.MiddleLeft,
        Font = Theme.Ui(8.5f, FontStyle.Bold),
        BackColor = Color.FromArgb(210, 210, 210),
    };

    private static Label Lab(string text) => new()
    {
        Text = text,
        Font = Theme.Ui(8.5f, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleRight,
        BackColor = Color.Transparent,
    };

    /// <summary>
    /// UseVisualStyleBackColor is turned off so the flat button actually shows BackColor.
    /// </summary>
    private static void Style(Button b, Color back, Color fore)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = back;
        b.ForeColor = fore;
        b.Font = Theme.Ui(8.5f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// The identifying fields are init-only, while Checked, Attribute, Allow and Delay are edited
    /// in place by the handlers; Checked is never sent to the server.
    /// </summary>
    private sealed class ScriptRow
    {
        public bool Checked { get; set; }
        public string Id { get; init; } = "";
        public string Exchange { get; init; } = "";
        public string Script { get; init; } = "";
        public string Expiry { get; init; } = "";
        public string Lot { get; init; } = "";
        public string Attribute { get; set; } = "";
        public string Allow { get; set; } = "";
        public string Delay { get; set; } = "";
    }
}
