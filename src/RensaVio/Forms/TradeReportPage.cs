/*
 * Shows executed trades grouped per symbol, with buy and sell counts, quantities,
 * quantity-weighted average prices and deal totals, in a WinForms panel. The first time the page
 * becomes visible it fills the user drop-down, from sample data in preview mode or otherwise from
 * the server. The View button fetches trades for the chosen date range and user, aggregates them
 * and refills the grid. The Excel icon writes the grid to a CSV file and opens it. The _busy flag
 * stops loads from overlapping, and the status label beside View reports progress and errors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

public sealed class TradeReportPage : Panel
{
    private static readonly Color PanelGrey = Color.FromArgb(221, 221, 221);
    private static readonly Color ViewOrange = Color.FromArgb(255, 128, 0);
    /// <summary>
    /// Scales a design-pixel value through Dpi.S; every size, position and minimum column width on
    /// this page goes through it.
    /// </summary>
    private static int S(int v) => Dpi.S(v);

    private readonly ApiClient _api;
    /// <summary>
    /// True when the session token is exactly "preview"; then no server call is made, the user list
    /// comes from sample data and View shows an empty grid.
    /// </summary>
    private readonly bool _preview;
    /// <summary>
    /// Set for the whole of ViewAsync so a second click during a load returns at once; the finally
    /// block clears it only if the page still exists.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Makes the user-list load run once, on the first time the page becomes visible.
    /// </summary>
    private bool _started;

    private readonly DateTimePicker _from = Date();
    private readonly DateTimePicker _to = Date();
    private readonly ComboBox _user = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
    private readonly ComboBox _type = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
    private readonly ComboBox _scope = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
    private readonly CheckBox _allEx = new() { Text = "All Exchanges", Checked = true, AutoSize = true, BackColor = Color.Transparent };
    private readonly DataGridView _grid = new();
    private readonly Label _status = new() { AutoSize = true, Font = Theme.Ui(8.5f) };
    private readonly Button _view = new() { Text = "View" };
    /// <summary>
    /// Placeholder user with Id 0, meaning no user filter, because LoadTradesAsync adds user_id
    /// only for Id &gt; 0; it is also the fallback selection when the list is rebuilt.
    /// </summary>
    private readonly UserOption _blank = new(0, "");

    public TradeReportPage(ApiClient api, Session session)
    {
        _api = api;
        _preview = session.Token == "preview";

        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = Theme.Ui(9f);

        BuildGrid();

        var side = BuildSide();
        var bar = BuildBar();
        // WinForms docks in reverse z-order, so the control added last docks first: the bar takes
        // the full-width top strip, the side panel takes the left edge below it, and the grid
        // fills the rest.
        Controls.Add(_grid);
        Controls.Add(side);
        Controls.Add(bar);

        _type.Items.Add("Top");
        _type.SelectedIndex = 0;
        _scope.Items.Add("All");
        _scope.SelectedIndex = 0;

        _user.Items.Add(_blank);
        _user.SelectedIndex = 0;
        // Defers the server call until the page is shown; _started is set before the await so
        // another visibility change during the load cannot start a second one.
        VisibleChanged += async (_, _) =>
        {
            if (Visible && !_started)
            {
                _started = true;
                await StartAsync();
            }
        };
    }

    private async Task StartAsync()
    {
        try
        {
            var users = _preview
                ? UserListData.ToOptions(UserListData.Sample())
                : await FetchUsersAsync();

            // The page may be disposed while the request is pending, so it stops before touching
            // any controls.
            if (IsDisposed)
            {
                return;
            }

            // The current selection is kept across the rebuild and found again by IndexOf; if it
            // is no longer in the list, index 0 (the blank entry) is selected.
            var keep = _user.SelectedItem as UserOption ?? _blank;
            _user.BeginUpdate();
            _user.Items.Clear();
            _user.Items.Add(_blank);
            foreach (var u in users)
            {
                _user.Items.Add(u);
            }
            _user.EndUpdate();

            var i = _user.Items.IndexOf(keep);
            _user.SelectedIndex = i >= 0 ? i : 0;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // An ApiException's own message is shown; transport failures and timeouts get a fixed
            // text.
            var msg = ex is ApiException a ? a.Message : "Cannot reach the server.";
            SetStatus(msg, true);
        }
    }

    private async Task ViewAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        _view.Enabled = false;
        SetStatus("Loading…", false);
        try
        {
            // Preview mode shows an empty grid with a blank status and makes no request.
            if (_preview)
            {
                Fill(new List<ScriptLine>());
                SetStatus("", false);
                return;
            }

            // With All Exchanges unticked no request is sent; the grid is emptied and the status
            // asks the user to tick the box.
            if (!_allEx.Checked)
            {
                Fill(new List<ScriptLine>());
                SetStatus("Tick All Exchanges to load the report.", true);
                return;
            }

            var trades = await LoadTradesAsync();
            if (IsDisposed)
            {
                return;
            }

            // Rows are keyed by Symbol, or by BareSymbol when Symbol is empty. A row whose Type
            // contains neither BUY nor SELL (case-insensitive) stays in its group but adds to no
            // count or total.
            var lines = trades
                .GroupBy(r => r.Symbol.Length > 0 ? r.Symbol : r.BareSymbol)
                .Select(g =>
                {
                    var buys = g.Where(r => r.Type.Contains("BUY", StringComparison.OrdinalIgnoreCase)).ToList();
                    var sells = g.Where(r => r.Type.Contains("SELL", StringComparison.OrdinalIgnoreCase)).ToList();
                    var bq = buys.Sum(r => r.Quantity);
                    var sq = sells.Sum(r => r.Quantity);
                    var bd = buys.Sum(r => r.Deal ?? 0);
                    var sd = sells.Sum(r => r.Deal ?? 0);
                    // The averages are weighted by quantity: buys of 10 at 100 and 30 at 110 give
                    // (1000 + 3300) / 40 = 107.5. A side with zero total quantity gets 0, avoiding
                    // a division by zero; a missing Deal counts as 0.
                    var ba = bq > 0 ? buys.Sum(r => r.Price * r.Quantity) / bq : 0;
                    var sa = sq > 0 ? sells.Sum(r => r.Price * r.Quantity) / sq : 0;
                    return new ScriptLine(g.Key, buys.Count, sells.Count, bq, sq, ba, sa, bd, sd);
                })
                .OrderByDescending(r => r.BuyCount + r.SellCount)
                .ThenBy(r => r.Script, StringComparer.OrdinalIgnoreCase)
                .ToList();

            Fill(lines);
            SetStatus(lines.Count == 0 ? "No trades in this filter." : "", lines.Count == 0);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Fill(new List<ScriptLine>());
            var msg = ex is ApiException a ? a.Message : "Cannot reach the server.";
            SetStatus(msg, true);
        }
        finally
        {
            // Re-enables View only if the page was not disposed during the await.
            if (!IsDisposed)
            {
                _busy = false;
                _view.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Values are added in the same order as the twelve columns made in BuildGrid, so the two must
    /// change together. Net Quantity is buy minus sell (40 and 15 give "25"), and Net Deal is buy
    /// deal plus sell deal.
    /// </summary>
    private void Fill(List<ScriptLine> lines)
    {
        _grid.Rows.Clear();
        foreach (var r in lines)
        {
            _grid.Rows.Add(r.Script,
                r.BuyCount.ToString(CultureInfo.InvariantCulture),
                r.SellCount.ToString(CultureInfo.InvariantCulture),
                (r.BuyCount + r.SellCount).ToString(CultureInfo.InvariantCulture),
                Q(r.BuyQty), Q(r.SellQty), Q(r.BuyQty - r.SellQty),
                N(r.BuyAvg), N(r.SellAvg), N(r.BuyDeal), N(r.SellDeal), N(r.BuyDeal + r.SellDeal));
        }

        _grid.ClearSelection();
    }

    private async Task<List<TradeRow>> LoadTradesAsync()
    {
        var from = _from.Value.Date;
        var to = _to.Value.Date;
        // A range entered backwards is swapped, so a To date earlier than From still gives a valid
        // range.
        if (to < from)
        {
            (from, to) = (to, from);
        }

        var user = "";
        if (_user.SelectedItem is UserOption u && u.Id > 0)
        {
            user = "&user_id=" + u.Id.ToString(CultureInfo.InvariantCulture);
        }

        var paths = new List<string>();
        // Ranges of up to ten days inclusive are fetched with one request per day, each with limit
        // 5000; longer ranges use a single period request. For example, the 1st to the 10th is 9 +
        // 1 = 10 days and makes ten requests, while the 1st to the 11th makes one.
        if ((to - from).Days + 1 <= 10)
        {
            for (var d = from; d <= to; d = d.AddDays(1))
            {
                paths.Add($"api/trade/admin-list?status=executed&limit=5000&date={d:yyyy-MM-dd}" + user);
            }
        }
        else
        {
            // The period value is "yyyy-MM-dd To yyyy-MM-dd", URL-escaped because it contains
            // spaces.
            paths.Add($"api/trade/admin-list?status=executed&limit=5000&period={Uri.EscapeDataString($"{from:yyyy-MM-dd} To {to:yyyy-MM-dd}")}" + user);
        }

        var rows = new List<TradeRow>();
        foreach (var path in paths)
        {
            // Requests run one after another, and each JsonDocument is disposed once its rows are
            // parsed.
            using var doc = await _api.GetJsonAsync(path);
            rows.AddRange(TradeData.Parse(doc.RootElement).Rows);
        }

        // Rows with an execution date outside the range are dropped, and rows without one are
        // kept. Rows are then de-duplicated by Id, keeping the first, so a trade returned by more
        // than one request counts once.
        return rows
            .Where(r => !r.Executed.HasValue || (r.Executed.Value.Date >= from && r.Executed.Value.Date <= to))
            .GroupBy(r => r.Id)
            .Select(g => g.First())
            .ToList();
    }

    private async Task<List<UserOption>> FetchUsersAsync()
    {
        // Asks for all users with scope=all; the drop-down shows the options that UserListData
        // builds from the response.
        using var doc = await _api.GetJsonAsync("api/admin/reports/user-list?scope=all");
        return UserListData.ToOptions(UserListData.Parse(doc.RootElement));
    }

    private Control BuildBar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = S(40), BackColor = Color.White };
        bar.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(214, 218, 224));
            // Draws a one-pixel divider along the bar's bottom edge.
            e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
        };

        var fromL = Lab("From :");
        var toL = Lab("To :");
        var userL = Lab("User :");
        var typeL = Lab("Type :");

        _view.FlatStyle = FlatStyle.Flat;
        _view.FlatAppearance.BorderSize = 0;
        _view.BackColor = ViewOrange;
        _view.ForeColor = Color.White;
        _view.Font = Theme.Ui(8.5f, FontStyle.Bold);
        _view.Cursor = Cursors.Hand;
        _view.UseVisualStyleBackColor = false;
        _view.Click += async (_, _) => await ViewAsync();

        bar.Controls.AddRange(new Control[]
        {
            fromL, _from, toL, _to, userL, _user, typeL, _type, _scope, _view, _status,
        });

        // Places the controls left to right at fixed scaled widths, each step adding the width
        // plus a small gap; the status label follows View's right edge. It runs once at build time
        // and again on every resize.
        void Layout()
        {
            var y = S(7);
            var x = S(8);
            fromL.SetBounds(x, y, S(42), S(24)); x += S(44);
            _from.SetBounds(x, y, S(110), S(24)); x += S(116);
            toL.SetBounds(x, y, S(28), S(24)); x += S(30);
            _to.SetBounds(x, y, S(110), S(24)); x += S(118);
            userL.SetBounds(x, y, S(40), S(24)); x += S(42);
            _user.SetBounds(x, y, S(120), S(24)); x += S(128);
            typeL.SetBounds(x, y, S(40), S(24)); x += S(42);
            _type.SetBounds(x, y, S(64), S(24)); x += S(70);
            _scope.SetBounds(x, y, S(64), S(24)); x += S(72);
            // View sits one pixel higher and two pixels taller than the fields, to line up
            // visually with the drop-downs.
            _view.SetBounds(x, y - S(1), S(64), S(26));
            _status.Location = new Point(_view.Right + S(12), y + S(3));
        }

        bar.Resize += (_, _) => Layout();
        Layout();
        return bar;
    }

    private Control BuildSide()
    {
        var side = new Panel { Dock = DockStyle.Left, Width = S(168), BackColor = PanelGrey };

        var export = new PictureBox
        {
            Image = Icons.Make(IconKind.Excel, S(20)),
            Size = new Size(S(22), S(22)),
            Location = new Point(S(8), S(8)),
            SizeMode = PictureBoxSizeMode.CenterImage,
            Cursor = Cursors.Hand,
            BackColor = Color.Transparent,
        };
        export.Click += (_, _) => Export();
        new ToolTip().SetToolTip(export, "Export to Excel");

        _allEx.Font = Theme.Ui(9f);
        _allEx.Location = new Point(S(8), S(38));

        side.Controls.Add(export);
        side.Controls.Add(_allEx);

        side.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(190, 190, 190));
            // Draws a one-pixel divider along the side panel's right edge.
            e.Graphics.DrawLine(pen, side.Width - 1, 0, side.Width - 1, side.Height);
        };
        return side;
    }

    private void BuildGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.BorderStyle = BorderStyle.None;
        _grid.BackgroundColor = Color.White;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = Color.FromArgb(238, 240, 243);
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = S(28);
        _grid.RowTemplate.Height = S(26);
        // In Fill mode each column takes a share of the width in proportion to its FillWeight, but
        // never less than its scaled MinimumWidth.
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Font = Theme.Ui(9f);

        var header = _grid.ColumnHeadersDefaultCellStyle;
        header.BackColor = Color.FromArgb(238, 243, 248);
        header.ForeColor = Color.FromArgb(25, 30, 40);
        header.Font = Theme.Ui(8.5f, FontStyle.Bold);
        // Header selection colours match the normal ones so that headers do not change colour when
        // a row is selected.
        header.SelectionBackColor = header.BackColor;
        header.SelectionForeColor = header.ForeColor;
        header.Alignment = DataGridViewContentAlignment.MiddleLeft;
        header.Padding = new Padding(S(4), 0, S(4), 0);

        var cell = _grid.DefaultCellStyle;
        cell.BackColor = Color.White;
        cell.ForeColor = Color.FromArgb(30, 34, 40);
        cell.SelectionBackColor = Color.FromArgb(214, 232, 252);
        cell.SelectionForeColor = Color.FromArgb(20, 24, 30);
        cell.Padding = new Padding(S(4), 0, S(4), 0);

        AddColumn("Script", 14f, 110, false);
        AddColumn("Buy", 6f, 48, true);
        AddColumn("Sell", 6f, 48, true);
        AddColumn("Total Trades", 9f, 84, true);
        AddColumn("Buy Quantity", 10f, 96, true);
        AddColumn("Sell Quantity", 10f, 96, true);
        AddColumn("Net Quantity", 10f, 96, true);
        AddColumn("Buy Average", 10f, 90, true);
        AddColumn("Sell Average", 10f, 90, true);
        AddColumn("Buy Deal", 9f, 80, true);
        AddColumn("Sell Deal", 9f, 80, true);
        AddColumn("Net Deal", 9f, 80, true);

        // Right-aligned columns hold the numbers; sorting is turned off so the grid keeps the
        // order chosen in ViewAsync.
        void AddColumn(string name, float weight, int min, bool right)
        {
            var c = new DataGridViewTextBoxColumn
            {
                HeaderText = name,
                FillWeight = weight,
                MinimumWidth = S(min),
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
            if (right)
            {
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            _grid.Columns.Add(c);
        }
    }

    private void Export()
    {
        // Exports only what the grid shows, so nothing can be exported until View has filled it.
        if (_grid.Rows.Count == 0)
        {
            SetStatus("Nothing to export. Press View first.", true);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Filter = "Excel file (*.csv)|*.csv",
            FileName = $"Trade_Report_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }

        try
        {
            GridExport.ToCsv(_grid, dialog.FileName);
            SetStatus("Saved: " + Path.GetFileName(dialog.FileName), false);
            // Opens the saved file with the shell's default program. Any failure, while writing or
            // while opening, is reported in the status line; if only the opening fails, the
            // failure message replaces "Saved:" even though the file was written.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetStatus("Export failed: " + ex.Message, true);
        }
    }

    private void SetStatus(string text, bool error)
    {
        // Errors are shown in dark red and normal messages in grey; an empty text clears the
        // label.
        _status.ForeColor = error ? Color.FromArgb(170, 30, 30) : Color.FromArgb(70, 70, 70);
        _status.Text = text;
    }

    private static Label Lab(string text) => new()
    {
        Text = text,
        Font = Theme.Ui(8.5f, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleLeft,
        BackColor = Color.Transparent,
    };

    /// <summary>
    /// Both pickers start at today and cannot go past tomorrow; the custom format shows dates as
    /// month/day/year without leading zeros.
    /// </summary>
    private static DateTimePicker Date() => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "M/d/yyyy",
        Value = DateTime.Today,
        MaxDate = DateTime.Today.AddDays(1),
    };

    /// <summary>
    /// Money-like values use two fixed decimals in the invariant culture: 107.5 becomes "107.50".
    /// </summary>
    private static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Quantities show up to three decimals with trailing zeros dropped: 25 becomes "25" and 1.25
    /// becomes "1.25".
    /// </summary>
    private static string Q(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// One aggregated grid row per symbol, as built in ViewAsync and written out by Fill.
    /// </summary>
    private sealed record ScriptLine(
        string Script, int BuyCount, int SellCount,
        double BuyQty, double SellQty,
        double BuyAvg, double SellAvg,
        double BuyDeal, double SellDeal);
}
