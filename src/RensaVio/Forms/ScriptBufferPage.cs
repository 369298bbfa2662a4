/*
 * Shows a grid of scripts for one exchange with each script's buffer amounts, and saves those
 * amounts back to a server settings map. Apply first loads the saved settings into the two
 * id-keyed dictionaries, then fetches the exchange's scripts and fills each row from those
 * dictionaries. Update writes the Buffer Amount box into the chosen rows, merges every row into
 * the same dictionaries, and posts both whole maps back. The row list, the grid rows (linked
 * through each row's Tag) and the header check flag are kept in step by Show, OnCell and the
 * header click handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// Script Buffer Limit — per-script buffer. Apply loads a script's Buffer Amount and Own-Buffer Amount
/// (stored server-side); Update saves.
/// </summary>
public sealed class ScriptBufferPage : ReportPageBase
{
    protected override string ReportTitle => "Script Buffer Limit";

    /// <summary>
    /// Column order matters: index 0 is the owner-drawn check column, and indexes 3, 4 and 5 are
    /// styled in the constructor and read by OnCell, matching the value order passed to
    /// Grid.Rows.Add in Show.
    /// </summary>
    protected override (string, float, int)[] ColumnDefs => [
        ("", 4, 36),
        ("Exchange", 14, 90),
        ("Script", 18f, 110),
        ("Buffer Amount", 16f, 110),
        ("Own Buffer Amount", 18f, 130),
        ("View", 10, 64),
    ];

    protected override bool ShowExport => false;
    protected override int FilterWidthDip => 214;
    protected override int LabelWidthDip => 84;

    private readonly ComboBox _exchange;
    private readonly TextBox _amount;
    private readonly CheckBox _all;
    private readonly Button _apply;
    private readonly Button _update;

    private sealed class BufferRow
    {
        public string Id { get; init; } = "";
        public bool Checked { get; set; }
        public string Exchange { get; init; } = "";
        public string Script { get; init; } = "";
        public string Amount { get; set; } = "0.00";
        public string Own { get; set; } = "0.00";
    }

    private readonly List<BufferRow> _rows = [];
    /// <summary>
    /// Keyed by script id, compared case-insensitively; these hold saved values for every exchange,
    /// not only the rows on screen, so Update posts back entries it did not load into the grid.
    /// </summary>
    private Dictionary<string, string> _amounts = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _own = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// State of the header check box, drawn by PaintCheck when it paints the header cell (row index
    /// below zero).
    /// </summary>
    private bool _headChecked;

    public ScriptBufferPage(ApiClient api, Session session) : base(api, session)
    {
        _exchange = MakeCombo();
        _amount = new TextBox { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, TextAlign = HorizontalAlignment.Right, Text = "0.00" };
        _all = new CheckBox { Text = "Update To All", AutoSize = false, BackColor = Color.Transparent };
        _apply = new Button { Text = "Apply" };
        _update = new Button { Text = "Update" };

        AddField("Exchange Name :", _exchange);
        AddField("Buffer Amount :", _amount);
        AddField("", _all);
        Style(_apply, Color.FromArgb(34, 150, 58), Color.White);
        Style(_update, Color.FromArgb(186, 220, 120), Color.Black);
        FilterPanel.Controls.Add(_apply);
        FilterPanel.Controls.Add(_update);
        _apply.Click += async (_, _) => await ApplyAsync();
        _update.Click += async (_, _) => await UpdateAsync();

        ExtraLayout = (y, fx, fw) =>
        {
            int bw = (fw - S(8)) / 2, by = y - S(38);
            _apply.SetBounds(fx, by, bw, S(26));
            _update.SetBounds(fx + bw + S(8), by, bw, S(26));
        };
        Build();
        ViewButton.Visible = false;
        ClearButton.Visible = false;

        // "OTHERS" is placed first, so ClearFilters selecting index 0 picks it.
        SetItems(_exchange, ((string[])["OTHERS"]).Concat(RejectionData.KnownExchanges).ToArray());
        _all.Font = Theme.Ui(9);
        Grid.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.Columns[5].DefaultCellStyle.ForeColor = Color.FromArgb(0, 102, 204);
        Grid.CellPainting += PaintCheck;
        Grid.CellClick += (_, e) => OnCell(e.RowIndex, e.ColumnIndex);
        // Clicking the check column's header ticks or unticks every row together; with no rows it
        // does nothing.
        Grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.ColumnIndex != 0 || _rows.Count == 0) return;
            _headChecked = !_headChecked;
            foreach (var r in _rows) r.Checked = _headChecked;
            Grid.InvalidateColumn(0);
        };
        Show([]);
    }

    /// <summary>
    /// Nothing loads on start, so the grid stays empty until Apply is pressed.
    /// </summary>
    protected override Task StartAsync() => Task.CompletedTask;
    protected override Task ViewAsync() => ApplyAsync();

    protected override void ClearFilters()
    {
        if (_exchange.Items.Count > 0) _exchange.SelectedIndex = 0;
        _amount.Text = "0.00";
        _all.Checked = false;
        Show([]);
        SetStatus("", false);
    }

    // ── Apply ────────────────────────────────────────────────────────────

    private async Task ApplyAsync()
    {
        if (Busy) return;
        Busy = true;
        _apply.Enabled = false;
        SetStatus("Loading…");
        // With no selection, the exchange falls back to "OTHERS".
        var exchange = _exchange.SelectedItem as string ?? "OTHERS";
        try
        {
            List<BufferRow> rows;
            // In preview mode no request is made: only "OTHERS" gets the sample rows, and any
            // other exchange shows an empty grid.
            if (Preview)
                rows = string.Equals(exchange, "OTHERS", StringComparison.OrdinalIgnoreCase) ? Sample() : [];
            else
            {
                // Settings must load before the scripts, because LoadScriptsAsync fills each row's
                // amounts from the dictionaries that LoadSettingsAsync replaces.
                await LoadSettingsAsync();
                rows = await LoadScriptsAsync(exchange);
            }
            // Freshly loaded rows start unchecked, so here Stamp changes them only when "Update To
            // All" is ticked.
            Stamp(rows);
            Show(rows);
            SetStatus(rows.Count == 0 ? "No scripts in this exchange." : "");
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
        finally { Busy = false; if (!IsDisposed) _apply.Enabled = true; }
    }

    private async Task UpdateAsync()
    {
        // Show clears _rows before adding the given rows, so it is handed a copy; passing _rows
        // itself would empty the grid.
        if (Preview) { Stamp(_rows); Show(_rows.ToList()); return; }
        if (_rows.Count == 0) { SetStatus("Press Apply first.", true); return; }
        if (Busy) return;
        Busy = true;
        _update.Enabled = false;
        SetStatus("Saving…");
        try
        {
            Stamp(_rows);
            // Stamp runs first so the amounts just written are the ones copied into the maps; rows
            // without an id are shown but never saved, and Own is carried through as it was
            // loaded.
            foreach (var r in _rows)
                if (r.Id.Length > 0) { _amounts[r.Id] = r.Amount; _own[r.Id] = r.Own; }
            await Api.PostJsonAsync("api/settings/script_buffer", new { value = new { amounts = _amounts, own = _own } });
            Show(_rows.ToList());
            SetStatus("Buffer amount saved.");
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
        finally { Busy = false; if (!IsDisposed) _update.Enabled = true; }
    }

    /// <summary>Stamp the Buffer Amount — every row when "Update To All" is ticked, otherwise the checked rows.</summary>
    private void Stamp(IReadOnlyList<BufferRow> rows)
    {
        // With nothing checked and "Update To All" off, no row changes. Otherwise every chosen row
        // gets the same formatted amount, e.g. box text "1500" gives "1500.00".
        if (!_all.Checked && !rows.Any(r => r.Checked)) return;
        var amount = Money(_amount.Text);
        foreach (var r in rows)
            if (_all.Checked || r.Checked) r.Amount = amount;
    }

    private async Task<List<BufferRow>> LoadScriptsAsync(string exchange)
    {
        var path = $"api/market/live?watchlist=0&slim=0&include_sgx=1&limit=8000&category={Uri.EscapeDataString(exchange)}";
        using var doc = await Api.GetJsonAsync(path);
        var list = new List<BufferRow>();
        // A response without a "data" array yields an empty list, which Apply reports as no
        // scripts.
        if (!doc.RootElement.TryGetProperty("data", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var el in arr.EnumerateArray())
        {
            // Only an integer id is used; any other id becomes empty, so that row matches no saved
            // entry and shows "0.00".
            var id = el.TryGetProperty("id", out var i) && i.TryGetInt64(out var n)
                ? n.ToString(CultureInfo.InvariantCulture) : "";
            var cat = Txt(el, "category");
            // "category" is preferred over "exchange"; rows naming a different exchange are
            // skipped, while rows naming neither are kept.
            var ex = cat.Length > 0 ? cat : Txt(el, "exchange");
            if (ex.Length > 0 && !ex.Equals(exchange, StringComparison.OrdinalIgnoreCase)) continue;
            list.Add(new BufferRow
            {
                Id = id,
                Exchange = exchange,
                Script = Txt(el, "symbol"),
                Amount = _amounts.TryGetValue(id, out var a) && a.Length > 0 ? Money(a) : "0.00",
                Own = _own.TryGetValue(id, out var o) && o.Length > 0 ? Money(o) : "0.00",
            });
        }
        // Rows are sorted by script name, ignoring case, regardless of server order.
        list.Sort((a, b) => string.Compare(a.Script, b.Script, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    private async Task LoadSettingsAsync()
    {
        using var doc = await Api.GetJsonAsync("api/settings/script_buffer");
        var root = doc.RootElement;
        // The settings object is accepted under either "data" or "value"; if neither is an object,
        // the previous dictionaries are kept unchanged.
        var data = root.TryGetProperty("data", out var x) ? x
                 : root.TryGetProperty("value", out var y) ? y : default;
        if (data.ValueKind != JsonValueKind.Object) return;
        _amounts = Map(data, "amounts");
        _own = Map(data, "own");
    }

    /// <summary>
    /// Replaces both the row list and the grid, and resets the header check, because no row is
    /// checked after a reload.
    /// </summary>
    private void Show(List<BufferRow> rows)
    {
        _rows.Clear();
        _rows.AddRange(rows);
        _headChecked = false;
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            var row = Grid.Rows[Grid.Rows.Add("", r.Exchange, r.Script, r.Amount, r.Own, "View")];
            row.Tag = r;
            row.Cells[5].Style.ForeColor = Color.FromArgb(0, 102, 204);
        }
        Grid.ClearSelection();
        Grid.InvalidateColumn(0);
    }

    private void OnCell(int row, int col)
    {
        // Header clicks (row below zero) and rows without a BufferRow tag are ignored here.
        if (row < 0 || Grid.Rows[row].Tag is not BufferRow r) return;
        if (col == 0)
        {
            r.Checked = !r.Checked;
            // The header shows ticked only while every row is ticked.
            _headChecked = _rows.Count > 0 && _rows.All(x => x.Checked);
            Grid.InvalidateColumn(0);
        }
        else if (col == 5)
        {
            // Clicking View copies that row's amount into the box and makes it the only checked
            // row, so the next Update stamps just that script.
            _amount.Text = r.Amount;
            foreach (var x in _rows) x.Checked = false;
            r.Checked = true;
            _headChecked = false;
            Grid.InvalidateColumn(0);
        }
    }

    private void PaintCheck(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.ColumnIndex != 0 || e.Graphics is null) return;
        // The cell is painted by hand and marked handled, which replaces the text cell with a
        // centred check box.
        e.PaintBackground(e.CellBounds, true);
        bool on = e.RowIndex >= 0 ? Grid.Rows[e.RowIndex].Tag is BufferRow r && r.Checked : _headChecked;
        int sz = S(13);
        var rect = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - sz) / 2,
                                 e.CellBounds.Y + (e.CellBounds.Height - sz) / 2, sz, sz);
        ControlPaint.DrawCheckBox(e.Graphics, rect, on ? ButtonState.Checked : ButtonState.Normal);
        e.Handled = true;
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    private static List<BufferRow> Sample() => new()
    {
        new() { Exchange = "OTHERS", Script = "DOW", Amount = "0.00", Own = "0.00" },
        new() { Exchange = "OTHERS", Script = "NASDAQ", Amount = "0.00", Own = "0.00" },
        new() { Exchange = "OTHERS", Script = "S & P", Amount = "0.00", Own = "0.00" },
    };

    /// <summary>Two decimals, invariant culture — e.g. "2500.00".</summary>
    private static string Money(string? text)
    {
        // Invariant parsing is tried first and the current culture second; text neither can read,
        // such as "abc" or empty, becomes "0.00". For example "2500" gives "2500.00".
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        return "0.00";
    }

    /// <summary>String or numeric values, empty dropped.</summary>
    private static Dictionary<string, string> Map(JsonElement obj, string name)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing or non-object property gives an empty map. Numbers are kept as their raw JSON
        // text and formatted later by Money.
        if (!obj.TryGetProperty(name, out var m) || m.ValueKind != JsonValueKind.Object) return map;
        foreach (var p in m.EnumerateObject())
        {
            var v = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString() ?? "",
                JsonValueKind.Number => p.Value.ToString(),
                _ => "",
            };
            if (v.Length > 0) map[p.Name] = v;
        }
        return map;
    }

    /// <summary>
    /// Returns empty for a non-object element, a missing property or a value that is neither string
    /// nor number.
    /// </summary>
    private static string Txt(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.ToString(),
                _ => "",
            }
            : "";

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
}
