/*
 * Shows a read-only grid of one user's open positions beneath a banner, loaded once when the form
 * is first shown. The constructor builds nine fixed columns and docks the grid and banner. OnShown
 * then runs LoadAsync, which either takes sample data in preview mode or requests the
 * open-positions report up to four times while the reply says it is warming, and passes the result
 * to Fill. Fill rebuilds every row, sums leg margins, and colours the side and profit cells. A
 * failed load clears the grid and turns the banner red with a message.
 */
using System.Drawing;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>CF Margin Squareoff — positions that will be squared off because the exchange is going
/// to close. One row per position; Margin and CF Margin both show the summed margin of its legs.
/// While the feed is still warming, loading is retried a few times.</summary>
public sealed class CfMarginSquareOffForm : Form
{
    private readonly DataGridView _grid = new();
    private readonly ApiClient _api;
    private readonly bool _preview;
    private readonly long _userId;
    /// <summary>
    /// One bold font is created here and shared by every side cell, rather than one per row.
    /// </summary>
    private readonly Font _sideFont = Theme.Ui(9f, FontStyle.Bold);
    private readonly Label _banner = new()
    {
        Dock = DockStyle.Top,
        Height = Dpi.S(36),
        TextAlign = ContentAlignment.MiddleCenter,
        Text = "The positions listed below will be squared off and cannot be carried forward once the exchange has closed.",
        ForeColor = Color.Black,
        BackColor = Color.White,
    };

    public CfMarginSquareOffForm(ApiClient api, bool preview, UserListRow user)
    {
        _api = api;
        _preview = preview;
        _userId = user.Id;
        Text = "CF Margin Squareoff";
        AutoScaleMode = AutoScaleMode.None;
        Font = Theme.Ui(9f);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(Dpi.S(860), Dpi.S(420));
        ClientSize = new Size(Dpi.S(980), Dpi.S(520));
        BackColor = Color.White;
        ShowIcon = true;
        _banner.Font = Theme.Ui(9.5f, FontStyle.Bold);
        BuildGrid();
        Controls.Add(_grid);          // Dock.Fill added first so the banner (last added) docks on top
        Controls.Add(_banner);
        Dpi.Apply(this);
    }

    private void BuildGrid()
    {
        // DoubleBuffered is not public on DataGridView, so it is set through reflection; the ?.
        // skips the call if the property is not found.
        typeof(DataGridView).GetProperty("DoubleBuffered",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(_grid, true);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.BorderStyle = BorderStyle.None;
        _grid.BackgroundColor = Color.White;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersHeight = Dpi.S(26);
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // In Fill mode each column's width is its share of the summed fill weights, kept no
        // narrower than its MinimumWidth.
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.RowTemplate.Height = Dpi.S(24);
        var headerStyle = _grid.ColumnHeadersDefaultCellStyle;
        headerStyle.BackColor = Color.FromArgb(232, 238, 246);   // light-blue header strip
        headerStyle.ForeColor = Color.Black;
        headerStyle.Font = Theme.Ui(8.5f, FontStyle.Bold);
        headerStyle.SelectionBackColor = headerStyle.BackColor;  // clicking a header keeps the blue band
        headerStyle.SelectionForeColor = Color.Black;

        // Each tuple is header text, fill weight, minimum width before scaling, and whether the
        // column is right-aligned for numbers.
        foreach (var (name, weight, min, right) in new[]
        {
            ("Exchange", 9f, 78, false), ("Symbol", 18f, 140, false), ("Position", 8f, 70, false),
            ("Quantity", 9f, 72, true), ("Average Rate", 11f, 96, true), ("CMP", 10f, 80, true),
            ("Profit / Loss", 12f, 96, true), ("Margin", 10f, 80, true), ("CF Margin", 10f, 84, true),
        })
        {
            var col = new DataGridViewTextBoxColumn { HeaderText = name, FillWeight = weight, MinimumWidth = Dpi.S(min) };
            // Sorting is off, so rows keep the order in which Fill adds them.
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
            if (right) { col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight; }
            _grid.Columns.Add(col);
        }
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // LoadAsync handles its own errors while the form is alive, so this async void override
        // only starts it.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            PositionData data;
            // Preview mode uses PositionData.Sample and makes no request.
            if (_preview) { data = PositionData.Sample(); }
            else
            {
                // This gives data a definite value; the loop always replaces it on its first pass
                // or throws to the catch.
                data = new PositionData();
                // The chosen user's open positions.
                string url = $"api/admin/reports/open-positions?user_id={_userId}";
                // While the feed is still warming, retry a few times before showing what came back.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    // using var disposes each JSON document at the end of its iteration, after
                    // Parse has read it.
                    using var doc = await _api.GetJsonAsync(url);
                    data = PositionData.Parse(doc.RootElement);
                    // If every reply is still warming, the last one parsed is what gets shown.
                    if (!data.Warming) break;
                    await Task.Delay(1200);
                }
            }
            // The form may have been closed during the awaits, so nothing is drawn into a disposed
            // grid.
            if (IsDisposed) return;
            Fill(data);
        }
        catch (Exception ex) when (!IsDisposed)
        {
            _grid.Rows.Clear();
            _banner.ForeColor = Color.FromArgb(170, 30, 30);
            // Network failures and timeouts get a fixed message; any other exception shows its own
            // text.
            _banner.Text = ex is HttpRequestException or TaskCanceledException ? "Cannot reach the server." : ex.Message;
        }
    }

    /// <summary>
    /// N2 adds group separators and two decimals, formatted with Draw.In.
    /// </summary>
    private static string N2(double v) => v.ToString("N2", Draw.In);

    private void Fill(PositionData data)
    {
        // Layout is suspended so that clearing and re-adding rows does not lay out the grid once
        // per row.
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var g in data.Groups)
        {
            // Both margin columns get this sum; a position with no legs shows 0.00.
            double margin = g.Legs.Sum(l => l.Margin);
            int idx = _grid.Rows.Add(
                g.Exchange, g.Symbol, g.Side,
                g.Quantity.ToString("0.##", Draw.In),
                N2(g.AvgRate), N2(g.Cmp), N2(g.Pl), N2(margin), N2(margin));
            var row = _grid.Rows[idx];
            // Cell 2 is the Position column; any side other than "BUY" gets the down colour.
            row.Cells[2].Style.ForeColor = g.Side == "BUY" ? Theme.Up : Theme.Down;
            row.Cells[2].Style.Font = _sideFont;
            // A profit below half a cent in size would print as zero at two decimals, so it stays
            // black.
            Color plColor = Math.Abs(g.Pl) < 0.005 ? Color.Black : (g.Pl > 0 ? Theme.Up : Theme.Down);
            row.Cells[6].Style.ForeColor = plColor;
        }
        // This stops the first row from showing as selected after a refill.
        _grid.ClearSelection();
        _grid.ResumeLayout();
    }
}
