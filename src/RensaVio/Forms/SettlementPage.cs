/*
 * A report page that shows settlement for a date range as two side-by-side grids, Profit and Loss,
 * each with a one-line totals footer. Every row, plus a total row for each side, is also copied
 * into the base class's Grid, which stays hidden. The constructor sets up the filters, builds the
 * base layout and swaps in the two-sided panel. Nothing loads until View: ViewAsync either takes
 * sample data in preview or builds a request from the period, the opening choice and an optional
 * focused user. With a focus, it then trims each side down to that user's rows and sums them again
 * before Fill writes both sides.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>Settlement: the win (Profit) and lose (Loss) for a period, with a per-user slice and an optional running opening balance.</summary>
public sealed class SettlementPage : ReportPageBase
{
    /// <summary>
    /// When set, the request carries its id (if positive) and both sides are cut down to its
    /// username.
    /// </summary>
    private readonly UserListRow? _focus;

    protected override string ReportTitle => "Settlement";
    /// <summary>
    /// These are the columns of the hidden base Grid, which carries a leading Side column; the two
    /// visible grids have only the four columns built in MakeGrid.
    /// </summary>
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => [("Side", 6f, 60), ("Username", 16f, 100), ("P/L", 8f, 80), ("Brk", 8f, 80), ("Total", 8f, 80)];

    /// <summary>
    /// No focus: the report covers every account the login sees.
    /// </summary>
    public SettlementPage(ApiClient api, Session session) : this(api, session, null) { }

    private readonly DateTimePicker _from = MakeDate();
    private readonly DateTimePicker _to = MakeDate();
    private readonly RadioButton _without = new() { Text = "Without", Checked = true, BackColor = Color.Transparent };
    private readonly RadioButton _with = new() { Text = "With", BackColor = Color.Transparent };

    private readonly DataGridView _profit = MakeGrid();
    private readonly DataGridView _loss = MakeGrid();
    private readonly Label _profitFoot = Foot();
    private readonly Label _lossFoot = Foot();

    public SettlementPage(ApiClient api, Session session, UserListRow? focus) : base(api, session)
    {
        _focus = focus;

        // Back to this Monday.
        int dow = ((int)DateTime.Today.DayOfWeek + 6) % 7;
        // DayOfWeek counts Sunday as 0, so Sunday gives (0 + 6) % 7 = 6 days back, Wednesday gives
        // 2, and Monday gives 0, which starts the range today.
        _from.Value = DateTime.Today.AddDays(-dow);

        AddField("From :", _from);
        AddField("To :", _to);
        AddField("Opening? :", _without);
        AddField("", _with);

        Build();
        // Settlement is two grids, one per side, instead of the single grid the base lays out.
        Grid.Visible = false;

        var sides = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.White,
            Padding = new Padding(S(6)),
        };
        sides.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        sides.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        sides.Controls.Add(Side("Profit", Color.FromArgb(0, 150, 0), _profit, _profitFoot), 0, 0);
        sides.Controls.Add(Side("Loss", Color.FromArgb(200, 40, 40), _loss, _lossFoot), 1, 0);
        Controls.Add(sides);
        // Index 0 puts the panel at the front of the z-order, so as a Fill control it is docked
        // last and takes only the space the other docked children leave.
        Controls.SetChildIndex(sides, 0);

        // Keeps From on or before To: moving either past the other drags the other along; the
        // second handler then finds the dates in order, so the two do not loop.
        _from.ValueChanged += (_, _) => { if (_to.Value.Date < _from.Value.Date) { _to.Value = _from.Value; } };
        _to.ValueChanged += (_, _) => { if (_from.Value.Date > _to.Value.Date) { _from.Value = _to.Value; } };
        SetRecords(0);
    }
    

    // Nothing loads until View is pressed.
    protected override Task StartAsync() => Task.CompletedTask;

    protected override async Task ViewAsync()
    {
        // Guards against a second View while a load is still running.
        if (Busy)
        {
            return;
        }
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…", false);

        try
        {
            SettleSide profit, loss;
            if (Preview)
            {
                await Task.Delay(80);
                (profit, loss) = SettlementData.Sample();
            }
            else
            {
                // The period goes as "yyyy-MM-dd To yyyy-MM-dd", escaped so its spaces survive in
                // the query string.
                string period = $"{_from.Value:yyyy-MM-dd} To {_to.Value:yyyy-MM-dd}";
                string url = $"api/admin/reports/settlement?period={Uri.EscapeDataString(period)}&with_opening={(_with.Checked ? "1" : "0")}";
                // Only a positive id is sent; a focus with id 0 sends no user_id but is still
                // trimmed below.
                if (_focus is { Id: > 0 })
                {
                    url += "&user_id=" + _focus.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                using var doc = await Api.GetJsonAsync(url);
                (profit, loss) = SettlementData.Parse(doc.RootElement);

                // Opened from "Settlement" on a row: that screen is about that account alone - it still shows under the signed-in login.
                if (_focus is not null)
                {
                    profit = OnlyUser(profit, _focus);
                    loss = OnlyUser(loss, _focus);
                }
            }

            // The page may have closed during the request; in that case nothing is written to it.
            if (IsDisposed)
            {
                return;
            }
            // Cleared once here because Fill only appends to the base Grid: profit rows first,
            // then loss rows.
            Grid.Rows.Clear();
            Fill(_profit, _profitFoot, profit);
            Fill(_loss, _lossFoot, loss);
            // Counts the user rows only, not the total row Fill adds to each side.
            SetRecords(profit.Rows.Count + loss.Rows.Count);
            SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            _profit.Rows.Clear();
            _loss.Rows.Clear();
            Grid.Rows.Clear();
            _profitFoot.Text = "";
            _lossFoot.Text = "";
            SetRecords(0);
            SetStatus(ErrorText(ex), error: true);
        }
        finally
        {
            // On a closed page the controls are not touched, so Busy stays set.
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    protected override void ClearFilters()
    {
        int dow = ((int)DateTime.Today.DayOfWeek + 6) % 7;
        _from.Value = DateTime.Today.AddDays(-dow);
        _to.Value = DateTime.Today;
        _without.Checked = true;
        _profit.Rows.Clear();
        _loss.Rows.Clear();
        Grid.Rows.Clear();
        _profitFoot.Text = "";
        _lossFoot.Text = "";
        SetRecords(0);
        SetStatus("");
    }

    private void Fill(DataGridView grid, Label foot, SettleSide side)
    {
        // Two decimals with group separators, in the Draw.In culture.
        static string Money(double v) => v.ToString("N2", Draw.In);

        grid.Rows.Clear();
        foreach (var row in side.Rows)
        {
            int i = grid.Rows.Add(row.Username, Money(row.Pl), Money(row.Brk), Money(row.Total));
            // Each row goes to its own side's grid and, with a Side label, to the base Grid.
            Grid.Rows.Add(grid == _profit ? "Profit" : "Loss", row.Username, Money(row.Pl), Money(row.Brk), Money(row.Total));
            // In the side grid, column 1 is P/L and column 3 is Total.
            Paint(grid.Rows[i].Cells[1], row.Pl);
            Paint(grid.Rows[i].Cells[3], row.Total);
        }
        grid.ClearSelection();
        // A side with no rows gets no total row in the base Grid, and its footer is left empty
        // below.
        if (side.Rows.Count > 0) Grid.Rows.Add(grid == _profit ? "Profit" : "Loss", "Total", Money(side.Pl), Money(side.Brk), Money(side.Total));

        // The footer is one line of totals under the table.
        foot.Text = side.Rows.Count == 0 ? "" : $"{Money(side.Pl)}    {Money(side.Brk)}    {Money(side.Total)}";
    }

    private static void Paint(DataGridViewCell cell, double v)
    {
        // Values within half a cent of zero keep the default colour: 0.004 stays plain, 0.005
        // takes Theme.Up, -0.005 takes Theme.Down.
        if (Math.Abs(v) >= 0.005)
        {
            cell.Style.ForeColor = v > 0 ? Theme.Up : Theme.Down;
        }
    }

    private static SettleSide OnlyUser(SettleSide side, UserListRow user)
    {
        string want = user.Username.ToUpperInvariant();
        // The match ignores case. Totals are summed again from the kept rows, so the side's own
        // totals are replaced; no match gives an empty side with zero totals.
        var kept = side.Rows.Where(r => r.Username.Equals(want, StringComparison.OrdinalIgnoreCase)).ToList();

        var picked = new SettleSide
        {
            Pl = kept.Sum(r => r.Pl),
            Brk = kept.Sum(r => r.Brk),
            Total = kept.Sum(r => r.Total),
        };
        picked.Rows.AddRange(kept);
        return picked;
    }

    /// <summary>One side of the report: its own grid and totals strip under a coloured title.</summary>
    private Panel Side(string title, Color color, DataGridView grid, Label foot)
    {
        var box = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(S(4)) };

        var heading = new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = S(28),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = color,
            Font = Theme.Ui(11f, FontStyle.Bold),
            BackColor = Color.White,
        };

        foot.Dock = DockStyle.Bottom;
        grid.Dock = DockStyle.Fill;

        // Added as grid, footer, heading, so docking runs the other way round: heading to the top,
        // footer to the bottom, then the grid fills the middle.
        box.Controls.Add(grid);
        box.Controls.Add(foot);
        box.Controls.Add(heading);
        return box;
    }

    private static DateTimePicker MakeDate() => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "M/d/yyyy",
        Value = DateTime.Today,
        MaxDate = DateTime.Today.AddDays(1),
    };

    private static Label Foot() => new()
    {
        TextAlign = ContentAlignment.MiddleRight,
        Font = Theme.Ui(9f, FontStyle.Bold),
        BackColor = Color.White,
        Height = Dpi.S(28),
    };

    private static DataGridView MakeGrid()
    {
        var grid = new DataGridView
        {
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackgroundColor = Color.White,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeight = Dpi.S(28),
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            GridColor = Color.FromArgb(230, 232, 236),
            Font = Theme.Ui(9f),
            RowTemplate = { Height = Dpi.S(26) },
        };
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 243, 248);
        grid.ColumnHeadersDefaultCellStyle.Font = Theme.Ui(8.5f, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(238, 243, 248);
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.Black;

        // The same order as the values Fill adds; every column except Username is right-aligned.
        foreach (var (header, weight) in new[] { ("Username", 16), ("P/L", 8), ("Brk", 8), ("Total", 8) })
        {
            var column = new DataGridViewTextBoxColumn { HeaderText = header, FillWeight = weight, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (header != "Username")
            {
                column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            grid.Columns.Add(column);
        }
        return grid;
    }
}
