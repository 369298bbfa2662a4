/*
 * Shows and edits per-script trade margin, carry-forward margin, minimum volume and volume step
 * for one user, and can push the same settings to that user's downline. Apply first reloads the
 * user's saved detail settings into four case-insensitive dictionaries, then fetches the script
 * list for the chosen exchange bucket and builds one row per script from those dictionaries.
 * Update writes the typed values into the dictionaries for the ticked rows, or for every row when
 * none is ticked. It then PUTs the whole maps to the target user, and with the all-users button to
 * each downline id, before reloading the grid. Tick state lives on the MarginRow objects tagged
 * onto grid rows, which a custom-painted checkbox column reads. In preview mode the page shows
 * built-in sample rows and never saves.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

public sealed class TradeMarginPage : ReportPageBase
{
    /// <summary>
    /// One grid row: every value is already a formatted display string, Id is empty when the server
    /// row had no integer id, and Checked is the only field that changes after creation.
    /// </summary>
    private sealed class MarginRow
    {
        public bool Checked { get; set; }
        public string Id { get; init; } = "";
        public string Exchange { get; init; } = "";
        public string Script { get; init; } = "";
        public string Lot { get; init; } = "";
        public string Expiry { get; init; } = "";
        public string Trade { get; init; } = "";
        public string Cf { get; init; } = "";
        public string Min { get; init; } = "";
        public string Step { get; init; } = "";
        public string Updated { get; init; } = "";
    }

    private readonly ComboBox _exchange = MakeCombo();
    private readonly ComboBox _marginType = MakeCombo();
    private readonly ComboBox _cfType = MakeCombo();
    private readonly TextBox _trade = Box();
    private readonly TextBox _cf = Box();
    private readonly TextBox _min = Box();
    private readonly TextBox _step = Box();
    private readonly Button _apply = new() { Text = "Apply" };
    private readonly Button _update = new() { Text = "Update" };
    private readonly Button _all = new() { Text = "Update to All Users" };
    /// <summary>
    /// Holds the same MarginRow objects as the grid rows, in the same order; Show replaces its
    /// contents on every load.
    /// </summary>
    private readonly List<MarginRow> _rows = [];
    // Value maps as they came from the server, so unchanged rows are saved back unchanged.
    private Dictionary<string, string> _tradeValues = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _cfValues = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _minValues = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _stepValues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Margin type as last read from the server or last saved; it formats the Trade column, while
    /// the CF column uses the current CF combo selection instead.
    /// </summary>
    private string _savedType = "Percentage";
    private readonly Session _session;
    /// <summary>
    /// User picked from a user list; when null the page works on the session user, offers the
    /// OTHERS bucket and shows the export button.
    /// </summary>
    private readonly UserListRow? _focus;
    /// <summary>
    /// Header tick state; it is true only when the list is non-empty and every row is ticked, and
    /// Show resets it to false.
    /// </summary>
    private bool _headChecked;
    private static readonly Color RowGrey = Color.FromArgb(232, 232, 232);

    protected override string ReportTitle => "Trade Margin";
    protected override bool ShowExport => _focus is null;
    protected override int FilterWidthDip => 214;
    protected override int LabelWidthDip => 84;
    /// <summary>
    /// A focus user with an id of zero or less falls back to the session user, so the page never
    /// targets id 0 by accident.
    /// </summary>
    private long TargetId => _focus is { Id: > 0 } ? _focus.Id : _session.UserId;

    /// <summary>
    /// Column 0 is the unnamed check column; this order must match the value order passed to
    /// Grid.Rows.Add in Show.
    /// </summary>
    protected override (string, float, int)[] ColumnDefs =>
    [
        ("", 3f, 36),
        ("Exchange", 8f, 80),
        ("Script", 12f, 110),
        ("LotSize", 8f, 72),
        ("ExpiryDate", 10f, 100),
        ("Trade Margin", 10f, 100),
        ("CF Margin", 9f, 90),
        ("Min Volume", 9f, 90),
        ("Volume Step", 9f, 96),
        ("Updated Date", 11f, 110)
    ];

    public TradeMarginPage(ApiClient api, Session session, UserListRow? focus = null) : base(api, session)
    {
        _session = session;
        _focus = focus;

        AddField("Exchange :", _exchange);
        AddField("Margin Type :", _marginType);
        AddField("Trade Margin :", _trade);
        AddField("CF Margin Type :", _cfType);
        AddField("CF Margin :", _cf);
        AddField("Min Volume :", _min);
        AddField("Volume Step :", _step);

        // The three action buttons go into the filter panel before Build, and PlaceButtons is
        // handed to the base layout so it can position them.
        StatusGap = 80;
        ExtraLayout = PlaceButtons;
        FilterPanel.Controls.Add(_apply);
        FilterPanel.Controls.Add(_update);
        FilterPanel.Controls.Add(_all);
        Build();
        // The base View and Clear buttons are hidden because Apply and the three fields take their
        // place.
        ViewButton.Visible = false;
        ClearButton.Visible = false;

        Style(_apply, Color.FromArgb(34, 160, 64), Color.White);
        Style(_update, Color.FromArgb(168, 214, 72), Color.Black);
        Style(_all, Color.FromArgb(32, 122, 214), Color.White);
        // Apply reloads the grid; both update buttons share SaveAsync and differ only in whether
        // downline users are included.
        _apply.Click += async (_, _) => await ViewAsync();
        _update.Click += async (_, _) => await SaveAsync(everyone: false);
        _all.Click += async (_, _) => await SaveAsync(everyone: true);

        // Without a chosen user the list starts with OTHERS (the global bucket); for a
        // chosen user it lists the real exchanges and starts on NSE.
        if (_focus is null)
        {
            SetItems(_exchange, ["OTHERS", .. RejectionData.KnownExchanges]);
        }
        else
        {
            SetItems(_exchange, RejectionData.KnownExchanges);
            // The NSE item is matched by its text, ignoring case; if the exchange list has no NSE,
            // the selection stays as SetItems left it.
            var nse = _exchange.Items.Cast<object>()
                .FirstOrDefault(i => string.Equals(i.ToString(), "NSE", StringComparison.OrdinalIgnoreCase));
            if (nse is not null) _exchange.SelectedItem = nse;
        }
        SetItems(_marginType, Types);
        SetItems(_cfType, Types);

        Grid.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // Columns from LotSize onward hold numbers, so they are right-aligned.
        for (var i = 3; i < Grid.Columns.Count; i++) Grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.CellPainting += PaintCheck;
        // Clicks on the check column of a data row flip that row's tick and recompute the header
        // tick; header clicks (row index -1) are left to the handler below.
        Grid.CellClick += (_, e) =>
        {
            if (e.ColumnIndex != 0 || e.RowIndex < 0 || Grid.Rows[e.RowIndex].Tag is not MarginRow row) return;
            row.Checked = !row.Checked;
            _headChecked = _rows.Count > 0 && _rows.All(r => r.Checked);
            Grid.InvalidateColumn(0);
        };
        // A header click ticks or unticks every row together; with no rows it does nothing, so the
        // header cannot show ticked over an empty list.
        Grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.ColumnIndex != 0 || _rows.Count == 0) return;
            _headChecked = !_headChecked;
            foreach (var row in _rows) row.Checked = _headChecked;
            Grid.InvalidateColumn(0);
        };

        if (Preview) Show(Sample());
    }

    protected override async Task StartAsync()
    {
        // Preview skips the server and shows all sample rows, unlike LoadGridAsync, which filters
        // them by exchange.
        if (Preview) { Show(Sample()); return; }
        await ViewAsync();
    }

    // ---- Load the scripts of the chosen exchange plus their saved trade-margin values
    protected override async Task ViewAsync()
    {
        // Busy stops a second load from starting while one is running, and Apply stays disabled
        // until the load ends, even on failure.
        if (Busy) return;
        Busy = true;
        _apply.Enabled = false;
        try { await LoadGridAsync(); }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), error: true); }
        finally { Busy = false; _apply.Enabled = true; }
    }

    private async Task LoadGridAsync()
    {
        // With nothing selected the OTHERS bucket is loaded.
        var exchange = _exchange.SelectedItem as string ?? "OTHERS";
        SetStatus("Loading…", error: false);
        if (Preview)
        {
            Show(Sample().Where(r => r.Exchange.Equals(exchange, StringComparison.OrdinalIgnoreCase)).ToList());
            SetStatus("", error: false);
            return;
        }
        try
        {
            // The saved per-script values load alongside the script list.
            await LoadSettingsAsync();

            // The script list comes from the live-market endpoint (exchange + symbol).
            using var live = await Api.GetJsonAsync(
                "api/market/live?watchlist=0&slim=1&settings_tab=1&include_sgx=1&limit=8000&category=" +
                Uri.EscapeDataString(exchange));

            var rows = new List<MarginRow>();
            var root = live.RootElement;
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in data.EnumerateArray())
                {
                    // The id is kept as an invariant string so it matches the keys SaveAsync
                    // writes into the value maps.
                    var id = row.TryGetProperty("id", out var idProp) && idProp.TryGetInt64(out var idVal)
                        ? idVal.ToString(CultureInfo.InvariantCulture) : "";
                    var symbol = Str(row, "symbol");
                    var excRaw = Str(row, "exchange");
                    var category = Str(row, "category");
                    // Category wins over exchange; keep only rows of the chosen bucket.
                    var bucket = category.Length > 0 ? category : excRaw;
                    if (bucket.Length > 0 && !bucket.Equals(exchange, StringComparison.OrdinalIgnoreCase)) continue;

                    rows.Add(new MarginRow
                    {
                        Id = id,
                        Exchange = exchange,
                        Script = symbol,
                        Lot = Num(row, "lot_size").ToString("0.000", CultureInfo.InvariantCulture),
                        Expiry = Expiry(Str(row, "expiry")),
                        Trade = Percent(Lookup(_tradeValues, id, symbol, excRaw, category), _savedType, "0"),
                        Cf = Percent(Lookup(_cfValues, id, symbol, excRaw, category),
                            _cfType.SelectedItem as string ?? "Percentage", "0"),
                        Min = Qty(Lookup(_minValues, id, symbol, excRaw, category), "1"),
                        Step = Qty(Lookup(_stepValues, id, symbol, excRaw, category), "1"),
                        Updated = ""
                    });
                }
            }
            // Sorted by script name, ignoring case, so the order does not depend on the server.
            rows.Sort((a, b) => string.Compare(a.Script, b.Script, StringComparison.OrdinalIgnoreCase));
            Show(rows);
            SetStatus(rows.Count == 0 ? "No scripts in this exchange." : "", error: false);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), error: true);
        }
    }

    protected override void ClearFilters()
    {
        if (_exchange.Items.Count > 0) _exchange.SelectedIndex = 0;
        // Index 0 is Percentage, since Types lists it first.
        _marginType.SelectedIndex = 0;
        _cfType.SelectedIndex = 0;
        _trade.Text = _cf.Text = _min.Text = _step.Text = "";
        SetStatus("", error: false);
    }

    // ---- Update saves this user; Update to All Users also saves every user below.
    private async Task SaveAsync(bool everyone)
    {
        // Checks run in order: preview, a usable target id, at least one typed value, then at
        // least one loaded row; only after these does the Busy guard apply.
        if (Preview) return;
        if (TargetId <= 0) { SetStatus("Log in again, then update.", error: true); return; }
        var trade = _trade.Text.Trim();
        var cf = _cf.Text.Trim();
        var min = _min.Text.Trim();
        var step = _step.Text.Trim();
        if (trade.Length == 0 && cf.Length == 0 && min.Length == 0 && step.Length == 0)
        {
            SetStatus("Enter a value first.", error: true);
            return;
        }
        var targets = _rows.Where(r => r.Checked).ToList();
        // When no row is ticked, the whole loaded list is updated.
        if (targets.Count == 0) targets = _rows.ToList();   // nothing ticked = whole list
        if (targets.Count == 0)
        {
            SetStatus("Apply an exchange first.", error: true);
            return;
        }

        if (Busy) return;
        Busy = true;
        _update.Enabled = _all.Enabled = false;
        SetStatus("Saving…", error: false);
        try
        {
            var type = _marginType.SelectedItem as string ?? "Percentage";
            var cfType = _cfType.SelectedItem as string ?? "Percentage";
            // Load any saved per-script values first so this save merges into them rather
            // than overwriting everything else.
            await LoadSettingsAsync();

            foreach (var row in targets)
            {
                // Values are stored only under the script id, and rows without an id are skipped;
                // Lookup checks the id key first, so a new value wins over older symbol-keyed
                // entries.
                if (trade.Length > 0 && row.Id.Length > 0) _tradeValues[row.Id] = trade;
                if (cf.Length > 0 && row.Id.Length > 0) _cfValues[row.Id] = cf;
                if (min.Length > 0 && row.Id.Length > 0) _minValues[row.Id] = min;
                if (step.Length > 0 && row.Id.Length > 0) _stepValues[row.Id] = step;
            }
            // The chosen type replaces the saved one for every script, not just the ticked rows.
            _savedType = type;

            var ids = new List<long> { TargetId };
            // The target user is always first; the downline ids follow only for the all-users
            // button.
            if (everyone) ids.AddRange(await DownlineIdsAsync());

            // Duplicate ids are skipped, for example when the target appears in its own downline
            // list, and the final set size is the count reported to the user.
            var seen = new HashSet<long>();
            foreach (var id in ids)
            {
                if (!seen.Add(id)) continue;
                // Every user receives the same payload: the full value maps for all scripts, plus
                // a selected map of the ticked ids, each set to true.
                await Api.PutJsonAsync("api/user/" + id.ToString(CultureInfo.InvariantCulture),
                    new
                    {
                        detail_settings = new
                        {
                            trade_margin_settings = new
                            {
                                type,
                                exchange = _exchange.SelectedItem as string ?? "",
                                values = _tradeValues,
                                selected = targets.Where(r => r.Id.Length > 0)
                                    .ToDictionary(r => r.Id, _ => true)
                            },
                            trade_margin_extra = new
                            {
                                cf_type = cfType,
                                cf_values = _cfValues,
                                min_volume = _minValues,
                                volume_step = _stepValues
                            }
                        }
                    });
            }
            // Reloading redraws the grid from the server, which also clears every tick.
            await LoadGridAsync();
            SetStatus(everyone ? $"Updated for {seen.Count} user(s)." : "Trade margin updated.",
                error: false);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            SetStatus(ErrorText(ex), error: true);
        }
        finally
        {
            Busy = false;
            _update.Enabled = _all.Enabled = true;
        }
    }

    private async Task LoadSettingsAsync()
    {
        // Each section present on the server replaces its maps wholesale; a missing section leaves
        // the maps from the previous load in place.
        if (TargetId <= 0) return;
        using var doc = await Api.GetJsonAsync("api/user/" + TargetId.ToString(CultureInfo.InvariantCulture));
        if (!doc.RootElement.TryGetProperty("user", out var user)) return;
        if (!user.TryGetProperty("detail_settings", out var detail) ||
            detail.ValueKind != JsonValueKind.Object) return;
        if (detail.TryGetProperty("trade_margin_settings", out var tm) &&
            tm.ValueKind == JsonValueKind.Object)
        {
            var type = Str(tm, "type");
            // Any type other than "Amount", ignoring case and including an empty string, is
            // treated as Percentage, and the combo is moved to match.
            _savedType = type.Equals("Amount", StringComparison.OrdinalIgnoreCase) ? "Amount" : "Percentage";
            _marginType.SelectedItem = _savedType;
            _tradeValues = Map(tm, "values");
        }
        if (detail.TryGetProperty("trade_margin_extra", out var tme) &&
            tme.ValueKind == JsonValueKind.Object)
        {
            var cfType = Str(tme, "cf_type");
            _cfType.SelectedItem = cfType.Equals("Amount", StringComparison.OrdinalIgnoreCase) ? "Amount" : "Percentage";
            _cfValues = Map(tme, "cf_values");
            _minValues = Map(tme, "min_volume");
            _stepValues = Map(tme, "volume_step");
        }
    }

    // Who "Update to All Users" reaches: a chosen master's user list, every user for a
    // superadmin, otherwise the own user list.
    private async Task<List<long>> DownlineIdsAsync()
    {
        // A master focus user wins over the super admin role, so a super admin working on a chosen
        // master reaches only that master's list.
        var ids = new List<long>();
        if (_focus is { IsMaster: true })
        {
            using var doc = await Api.GetJsonAsync(
                "api/user/" + _focus.Id.ToString(CultureInfo.InvariantCulture) + "/userlist");
            AddUserIds(doc.RootElement, ids);
            return ids;
        }
        if (_session.Role == "super_admin")
        {
            using var doc = await Api.GetJsonAsync("api/admin/reports/user-list?scope=all");
            foreach (var u in UserListData.Parse(doc.RootElement)) ids.Add(u.Id);
            return ids;
        }
        // Same choice as TargetId: the focus id when positive, otherwise the session user.
        var own = _focus is { Id: > 0 } ? _focus.Id : _session.UserId;
        using var single = await Api.GetJsonAsync(
            "api/user/" + own.ToString(CultureInfo.InvariantCulture) + "/userlist");
        AddUserIds(single.RootElement, ids);
        return ids;
    }

    /// <summary>
    /// Adds the integer ids from a users array; a missing or non-array users property adds nothing,
    /// and entries without an integer id are skipped.
    /// </summary>
    private static void AddUserIds(JsonElement root, List<long> ids)
    {
        if (!root.TryGetProperty("users", out var users) || users.ValueKind != JsonValueKind.Array) return;
        foreach (var u in users.EnumerateArray())
        {
            if (u.TryGetProperty("id", out var id) && id.TryGetInt64(out var v)) ids.Add(v);
        }
    }

    // ---- Rendering
    private void Show(List<MarginRow> rows)
    {
        // The rows keep their Checked flags, but freshly loaded rows start unticked, and the
        // header tick is reset either way.
        _rows.Clear();
        _rows.AddRange(rows);
        _headChecked = false;
        Grid.Rows.Clear();
        foreach (var row in rows)
        {
            var i = Grid.Rows.Add("", row.Exchange, row.Script, row.Lot, row.Expiry,
                row.Trade, row.Cf, row.Min, row.Step, row.Updated);
            Grid.Rows[i].Tag = row;
            Grid.Rows[i].DefaultCellStyle.BackColor = RowGrey;
        }
        // Column 0 is repainted so PaintCheck redraws the header box against the reset state.
        Grid.InvalidateColumn(0);
    }

    private static List<MarginRow> Sample() =>
    [
        new() { Exchange = "NSE", Script = "ETERNAL", Lot = "2425.000", Expiry = "10/27/2026", Trade = "3.00%", Cf = "0.00%", Min = "1.000", Step = "1.000" },
        new() { Exchange = "NSE", Script = "OBERIRLTD", Lot = "350.000", Expiry = "10/27/2026", Trade = "3.00%", Cf = "0.00%", Min = "1.000", Step = "1.000" },
        new() { Exchange = "NSE", Script = "DIVISLAB", Lot = "100.000", Expiry = "10/27/2026", Trade = "3.00%", Cf = "0.00%", Min = "1.000", Step = "1.000" },
        new() { Exchange = "OTHERS", Script = "DOW", Lot = "1.000", Expiry = "12/18/2026", Trade = "8.00%", Cf = "0.00%", Min = "1.000", Step = "1.000" },
        new() { Exchange = "OTHERS", Script = "S & P", Lot = "1.000", Expiry = "12/18/2026", Trade = "7.00%", Cf = "8.00%", Min = "2.000", Step = "2.000" },
        new() { Exchange = "OTHERS", Script = "NASDAQ", Lot = "1.000", Expiry = "12/18/2026", Trade = "8.00%", Cf = "10.00%", Min = "1.000", Step = "1.000" }
    ];

    // ---- Per-row value maps come keyed by script id, symbol-exchange, symbol-category, symbol
    private static string Lookup(Dictionary<string, string> map, string id, string symbol,
        string exchange, string category)
    {
        // Example: id "123", symbol "DOW", exchange "CME", category "OTHERS" tries "123",
        // "DOW-CME", "DOW-OTHERS", then "DOW"; the first non-empty value wins, and the category
        // key is skipped when the category is empty.
        var keys = new[] { id, symbol + "-" + exchange, category.Length > 0 ? symbol + "-" + category : "", symbol };
        foreach (var key in keys)
            if (key.Length > 0 && map.TryGetValue(key, out var v) && v.Length > 0) return v;
        return "";
    }

    /// <summary>
    /// Example: raw "" with fallback "0" and type Percentage gives "0.00%"; raw "7" with type
    /// Amount gives "7.00"; a value that does not parse as a number is returned unchanged.
    /// </summary>
    private static string Percent(string raw, string type, string fallback = "")
    {
        var v = raw.Length > 0 ? raw : fallback;
        if (v.Length == 0) return "";
        if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return v;
        if (type.Equals("Amount", StringComparison.OrdinalIgnoreCase))
            return n.ToString("0.00", CultureInfo.InvariantCulture);
        return n.ToString("0.00", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Example: "2" becomes "2.000"; a value that does not parse is returned unchanged, and an
    /// empty raw with an empty fallback gives "".
    /// </summary>
    private static string Qty(string raw, string fallback = "")
    {
        var v = raw.Length > 0 ? raw : fallback;
        if (v.Length == 0) return "";
        if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return v;
        return n.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parsed with the invariant culture; for example "2026-10-27" becomes "10/27/2026", and an
    /// unparseable text is shown as received.
    /// </summary>
    private static string Expiry(string raw)
    {
        if (raw.Length == 0) return "";
        if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return raw;
        return d.ToString("M/d/yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Strings are kept, numbers keep their raw JSON text, true becomes "1", and false, null,
    /// arrays, objects and empty strings are dropped; a missing or non-object property gives an
    /// empty map.
    /// </summary>
    private static Dictionary<string, string> Map(JsonElement obj, string name)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Object) return dict;
        foreach (var p in el.EnumerateObject())
        {
            var v = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString() ?? "",
                JsonValueKind.Number => p.Value.ToString(),
                JsonValueKind.True => "1",
                _ => ""
            };
            if (v.Length > 0) dict[p.Name] = v;
        }
        return dict;
    }

    /// <summary>
    /// Strings and numbers come back as text; a non-object element, a missing property or any other
    /// kind gives "".
    /// </summary>
    private static string Str(JsonElement obj, string name)
    {
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var el)
            ? el.ValueKind switch
            {
                JsonValueKind.String => el.GetString() ?? "",
                JsonValueKind.Number => el.ToString(),
                _ => ""
            }
            : "";
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture; anything else
    /// gives 0, which shows as "0.000" in the lot column.
    /// </summary>
    private static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var el)) return 0;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d)) return d;
        return el.ValueKind == JsonValueKind.String
               && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p)
            ? p : 0;
    }

    // ---- Control builders
    private static TextBox Box() => new()
    {
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.White
    };

    /// <summary>
    /// Turns off visual styles and the border so the flat back colour is what actually shows.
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
    /// Order matters: ClearFilters picks index 0, so Percentage is the default type.
    /// </summary>
    private static readonly string[] Types = ["Percentage", "Amount"];

    // The check column paints its own checkbox for rows and header.
    private void PaintCheck(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Only the check column is custom-painted; for the header (row index -1) the tick comes
        // from _headChecked, for data rows from the tagged MarginRow.
        if (e.ColumnIndex != 0 || e.Graphics is null) return;

        e.PaintBackground(e.CellBounds, true);
        var ticked = e.RowIndex >= 0
            ? Grid.Rows[e.RowIndex].Tag is MarginRow r && r.Checked
            : _headChecked;
        var boxSize = S(13);
        // The box is centred in the cell using integer halves of the spare width and height.
        var box = new Rectangle(
            e.CellBounds.X + (e.CellBounds.Width - boxSize) / 2,
            e.CellBounds.Y + (e.CellBounds.Height - boxSize) / 2,
            boxSize, boxSize);
        ControlPaint.DrawCheckBox(e.Graphics, box,
            ticked ? ButtonState.Checked : ButtonState.Normal);
        // Marking the event handled stops the grid from painting the empty cell text over the
        // checkbox.
        e.Handled = true;
    }

    private void PlaceButtons(int y, int fx, int fw)
    {
        // Apply and Update share one row, split into equal halves with a gap between them, and
        // Update to All Users spans the full filter width on the row below.
        var top = y - S(38);
        var half = (fw - S(8)) / 2;
        _apply.SetBounds(fx, top, half, S(26));
        _update.SetBounds(fx + half + S(8), top, half, S(26));
        _all.SetBounds(fx, top + S(34), fw, S(26));
    }
}
