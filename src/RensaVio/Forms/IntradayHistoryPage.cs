/*
 * Shows one symbol's candles for a picked exchange, period and date, fetched from the market chart
 * endpoint or, in preview mode, from sample data. Choosing an exchange runs LoadSymbolsAsync,
 * which refills and enables the symbol list. A search then runs ViewAsync, which fetches the
 * interval's candles, filters them by the picked day and passes them to Fill, which writes the
 * grid rows with a running session high and low. Fill stores those rows in _shown, and the grid's
 * View links index into that list to open CandleChartForm, so _shown is reset whenever the grid is
 * cleared.
 */
using RensaVio.Services;
using RensaVio.UI;
using static RensaVio.UI.Draw;
using static RensaVio.UI.Theme;

namespace RensaVio.Forms;

/// <summary>Intraday History: one symbol's OHLCV candles for a chosen day and period, with a candlestick
/// chart (exchange, period, symbol, date pickers). Fetch returns the day's candles, the grid lists
/// TimeStamp/Open/High/Low/Close/Volume plus the session High/Low so far (High1/Low1), and clicking a
/// View link opens a candlestick chart of the whole loaded range.</summary>
public sealed class IntradayHistoryPage : ReportPageBase
{
    /// <summary>
    /// Placeholder kept as item 0 of the exchange and symbol lists; CurrentExchange and
    /// CurrentSymbol treat index 0 as no selection.
    /// </summary>
    private const string ExchangeHint = "Exchange";
    private const string SymbolHint = "Symbol";

    protected override string ReportTitle => "Intraday History";

    /// <summary>
    /// Column order matters: index 0 is the clickable View link, and every column from index 2
    /// onward is right-aligned in the constructor.
    /// </summary>
    protected override (string, float, int)[] ColumnDefs =>
    [
        ("View", 6f, 50),
        ("TimeStamp", 16f, 130),
        ("Open", 11f, 70),
        ("High", 11f, 70),
        ("Low", 11f, 70),
        ("Close", 11f, 70),
        ("Volume", 11f, 70),
        ("High1", 11f, 70),
        ("Low1", 11f, 70),
    ];

    private readonly ComboBox _exchange = MakeCombo();
    private readonly ComboBox _period = MakeCombo();
    private readonly ComboBox _symbol = MakeCombo();
    /// <summary>
    /// Defaults to today; only its date part is used by ViewAsync to filter candles.
    /// </summary>
    private readonly DateTimePicker _date = new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "dd/MM/yyyy",
        Value = DateTime.Today,
        MaxDate = DateTime.Today.AddDays(1),
    };
    /// <summary>
    /// Candles listed in the grid, row for row; a clicked row index is checked against this list's
    /// Count and passed with it to the chart.
    /// </summary>
    private List<Candle> _shown = [];
    private string _shownTitle = "";
    /// <summary>
    /// True while LoadSymbolsAsync runs, so ViewAsync can report a missing symbol as still loading
    /// rather than as not chosen.
    /// </summary>
    private bool _loadingSymbols;

    public IntradayHistoryPage(ApiClient api, Session session) : base(api, session)
    {
        AddField("Exchange :", _exchange);
        AddField("Period :", _period);
        AddField("Symbol :", _symbol);
        AddField("Date :", _date);
        // The column styling below reads Grid.Columns, so it comes after Build.
        Build();
        ViewButton.Text = "SEARCH";
        ClearButton.Text = "CLEAR";

        // The hint comes first, so every real exchange sits at index 1 or later.
        SetItems(_exchange, new[] { ExchangeHint }.Concat(RejectionData.KnownExchanges).ToList());
        SetItems(_period, CandleData.Periods.Select(p => p.Label).ToList());
        SetItems(_symbol, new[] { SymbolHint });
        // Stays disabled until LoadSymbolsAsync fills the list for a chosen exchange.
        _symbol.Enabled = false;

        // The async handler can start a second load while one is pending; LoadSymbolsAsync drops
        // any result whose exchange no longer matches the selection.
        _exchange.SelectedIndexChanged += async (_, _) => await LoadSymbolsAsync();

        // OHLCV columns right-aligned.
        for (var i = 2; i < Grid.Columns.Count; i++)
        {
            Grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Grid.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        // The View link → a chart of the loaded range (selected candle marked).
        Grid.Columns[0].DefaultCellStyle.ForeColor = Color.FromArgb(0, 102, 204);
        Grid.Columns[0].DefaultCellStyle.Font = new Font(Theme.Ui(9), FontStyle.Underline);
        Grid.CellClick += (_, e) =>
        {
            // Header clicks give RowIndex -1, and the Count check stops a click on a stale row
            // from indexing past _shown.
            if (e.ColumnIndex == 0 && e.RowIndex >= 0 && e.RowIndex < _shown.Count) OpenChart(e.RowIndex);
        };
        // Hand cursor over any View cell, header row excluded.
        Grid.CellMouseMove += (_, e) => Grid.Cursor = e.ColumnIndex == 0 && e.RowIndex >= 0 ? Cursors.Hand : Cursors.Default;
    }

    /// <summary>
    /// Index 0 (the hint) and -1 (no selection) both yield an empty string.
    /// </summary>
    private string CurrentExchange => _exchange.SelectedIndex <= 0 ? "" : (string)_exchange.SelectedItem!;
    /// <summary>
    /// A disabled list counts as no symbol even with an item selected, so a list being reloaded is
    /// never used.
    /// </summary>
    private string CurrentSymbol => _symbol.Enabled && _symbol.SelectedIndex > 0 ? (string)_symbol.SelectedItem! : "";

    protected override async Task StartAsync()
    {
        // Only preview mode runs this demo: selecting an exchange starts LoadSymbolsAsync, and the
        // 300 ms wait outlasts its 100 ms sample load before the first symbol is picked and
        // searched.
        if (!Preview) return;
        _exchange.SelectedItem = "MCX";
        await Task.Delay(300);
        if (_symbol.Items.Count > 1) _symbol.SelectedIndex = 1;
        await ViewAsync();
    }

    private async Task LoadSymbolsAsync()
    {
        SetItems(_symbol, new[] { SymbolHint });
        _symbol.Enabled = false;
        var exchange = CurrentExchange;
        // With the hint or nothing selected, the symbol list stays disabled with only the hint.
        if (exchange.Length == 0) return;

        _loadingSymbols = true;
        SetStatus("Loading symbols…");
        try
        {
            List<string> symbols;
            if (Preview)
            {
                await Task.Delay(100);
                symbols = ["ALUMINI", "COPPER", "CRUDEOIL", "GOLD", "SILVER"];
            }
            else
            {
                using var doc = await Api.GetJsonAsync($"api/market/live?category={Uri.EscapeDataString(exchange)}&slim=1&include_sgx=1&limit=8000");
                symbols = CandleData.ParseSymbols(doc.RootElement);
            }
            // After the await the page may be closed or another exchange picked; either way this
            // result is dropped so it cannot overwrite a newer list.
            if (IsDisposed || exchange != CurrentExchange) return;
            SetItems(_symbol, new[] { SymbolHint }.Concat(symbols).ToList());
            _symbol.Enabled = true;
            SetStatus(symbols.Count == 0 ? "No symbols found for this exchange." : "");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // On a network error the list stays disabled with only the hint, since it was reset
            // before the fetch.
            SetStatus(ErrorText(ex), error: true);
        }
        finally
        {
            // Cleared after success, early return or error alike, so ViewAsync stops reporting
            // symbols as loading.
            _loadingSymbols = false;
        }
    }

    protected override async Task ViewAsync()
    {
        // Blocks a second search while one is running; finally clears Busy.
        if (Busy) return;
        var exchange = CurrentExchange;
        var symbol = CurrentSymbol;
        if (exchange.Length == 0) { SetStatus("Please select an exchange.", error: true); return; }
        if (symbol.Length == 0) { SetStatus(_loadingSymbols ? "Symbols are still loading…" : "Please select a symbol.", error: true); return; }

        // A period index of -1 falls back to the first entry; only the tuple's label and interval
        // string are used.
        var (period, interval, _) = CandleData.Periods[Math.Max(0, _period.SelectedIndex)];
        var day = _date.Value.Date;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…");
        try
        {
            List<Candle> all;
            if (Preview)
            {
                await Task.Delay(100);
                // The sample step in minutes comes from the interval name, e.g. "15minute" gives
                // 15; any other name, including day, gives 1.
                all = CandleData.Sample(day, interval switch
                {
                    "5minute" => 5, "15minute" => 15, "30minute" => 30, "60minute" => 60, _ => 1,
                });
            }
            else
            {
                // The request carries no date, so the picked day is applied by the local filter
                // below.
                using var doc = await Api.GetJsonAsync(
                    $"api/market/chart/{Uri.EscapeDataString(symbol)}?exchange={Uri.EscapeDataString(exchange)}&interval={interval}");
                all = CandleData.Parse(doc.RootElement);
            }
            // If the page closed during the await nothing is touched, and finally skips its reset
            // too.
            if (IsDisposed) return;

            // Daily interval: show up to and including the picked date. Intraday interval: that day only.
            var shown = (interval == "day"
                    ? all.Where(c => c.Time.Date <= day)
                    : all.Where(c => c.Time.Date == day))
                .ToList();
            // wholeRange makes the timestamp column date-only for daily data.
            Fill(shown, wholeRange: interval == "day");
            _shownTitle = $"{symbol}  ·  {exchange}  ·  {period}  ·  {day:dd/MM/yyyy}";
            if (shown.Count == 0)
            {
                // The first parsed candle's date is reported as where the data starts.
                var first = all.Count > 0 ? all[0].Time.Date : (DateTime?)null;
                SetStatus(first is null
                    ? "No data received for this symbol."
                    : $"No data for {day:dd/MM/yyyy}. Data is available from {first:dd/MM/yyyy} for {period}.", error: true);
            }
            else
            {
                SetStatus($"{shown.Count} candle(s)  ·  {symbol}  ·  {period}");
            }
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // The grid and _shown are cleared together so View links cannot point at old candles.
            Grid.Rows.Clear();
            _shown = [];
            SetStatus(ErrorText(ex), error: true);
        }
        finally
        {
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    private void Fill(List<Candle> rows, bool wholeRange)
    {
        // Must be the same list that fills the grid, since row N opens candle N in the chart.
        _shown = rows;
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        // Starting at the extremes of double means the first candle's High and Low always replace
        // them.
        double sessionHigh = double.MinValue, sessionLow = double.MaxValue;
        DateTime? sessionDay = null;
        foreach (var c in rows)
        {
            // Session High/Low reset each trading day (matters only for the whole-range daily fetch).
            if (sessionDay != c.Time.Date)
            {
                sessionDay = c.Time.Date;
                sessionHigh = double.MinValue;
                sessionLow = double.MaxValue;
            }
            // Running values: intraday highs 101, 105, 103 give High1 values 101, 105, 105.
            sessionHigh = Math.Max(sessionHigh, c.High);
            sessionLow = Math.Min(sessionLow, c.Low);

            Grid.Rows.Add("View",
                c.Time.ToString(wholeRange ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm:ss", In),
                Money(c.Open, 2), Money(c.High, 2), Money(c.Low, 2), Money(c.Close, 2),
                c.Volume.ToString("N0", In),
                Money(sessionHigh, 2), Money(sessionLow, 2));
        }
        // Leaves no row selected after refilling.
        Grid.ClearSelection();
        Grid.ResumeLayout();
    }

    private void OpenChart(int index)
    {
        if (_shown.Count == 0) return;
        // Modal chart owned by the page's form and disposed when closed; index is the clicked row.
        using var chart = new CandleChartForm(_shownTitle, _shown, index);
        chart.ShowDialog(FindForm());
    }

    protected override void ClearFilters()
    {
        // When the index actually changes, SelectedIndexChanged fires and LoadSymbolsAsync resets
        // and disables the symbol list.
        _exchange.SelectedIndex = 0;
        _period.SelectedIndex = 0;
        _date.Value = DateTime.Today;
        Grid.Rows.Clear();
        _shown = [];
        SetStatus("");
    }
}
