using System.Net.Http;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>
/// Single refresh hub for market surfaces. Watchlist and positions each get
/// one batch call; other views reuse those caches.
/// </summary>
public sealed class LiveMarketHub : IDisposable
{
    private readonly ApiClient _api;
    private readonly bool _preview;
    /// <summary>
    /// WinForms timers tick on the UI thread, and the busy flags skip a tick while the previous
    /// poll, which can take up to its 6-second timeout, is still running.
    /// </summary>
    private readonly System.Windows.Forms.Timer _watchTimer = new() { Interval = 400 };
    private readonly System.Windows.Forms.Timer _posTimer = new() { Interval = 500 };
    private bool _watchBusy;
    private bool _posBusy;
    private bool _started;
    /// <summary>
    /// _tracked is replaced whole and never mutated after being published, so a reader only needs
    /// the lock to take a snapshot.
    /// </summary>
    private readonly object _gate = new();
    private List<(string Exchange, string Symbol)> _tracked = new();

    /// <summary>Full watchlist (limit=0).</summary>
    public const string WatchPath = "api/market/live?watchlist=1&slim=1&limit=0&include_sgx=1";

    public IReadOnlyList<WatchRow> Rows { get; private set; } = Array.Empty<WatchRow>();
    /// <summary>Only tracked position/pending symbols (backend symbols= filter).</summary>
    public IReadOnlyList<WatchRow> PositionQuotes { get; private set; } = Array.Empty<WatchRow>();

    public event Action? Updated;

    // Full-size contracts and their mini twins (GOLDMINI -> GOLDM); a tracked
    // symbol with a twin also fetches the twin's quote.
    private static readonly Dictionary<string, (string Symbol, string Exchange)> MiniAlias =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["GOLDMINI"] = ("GOLDM", "MCX"),
            ["SILVERMINI"] = ("SILVERM", "MCX"),
            ["SILVERMICI"] = ("SILVERMIC", "MCX"),
            ["ALUMINIUMINI"] = ("ALUMINI", "MCX"),
        };

    public LiveMarketHub(ApiClient api, bool preview)
    {
        _api = api;
        _preview = preview;
        _watchTimer.Tick += async (_, _) => await PollWatchAsync();
        _posTimer.Tick += async (_, _) => await PollPositionsAsync();
    }

    public void Start()
    {
        if (_preview || _started)
            return;
        _started = true;
        _watchTimer.Start();
        _posTimer.Start();
        // Polls once immediately instead of waiting for the first tick. Preview mode never polls,
        // and repeat calls do nothing.
        _ = PollWatchAsync();
        _ = PollPositionsAsync();
    }

    public void TrackPositions(IEnumerable<PositionGroup> groups)
    {
        var list = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in groups)
            AddTracked(list, seen, g.Exchange, g.ScriptSymbol.Length > 0 ? g.ScriptSymbol : g.BareSymbol);
        // Each Track call replaces the whole tracked set, so the last call wins.
        lock (_gate)
            _tracked = list;
    }

    /// <summary>Track arbitrary exchange+symbol pairs (e.g. Pending legs).</summary>
    public void TrackRows(IEnumerable<(string Exchange, string Symbol)> rows)
    {
        var list = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
            AddTracked(list, seen, r.Exchange, r.Symbol);
        lock (_gate)
            _tracked = list;
    }

    private static void AddTracked(List<(string Exchange, string Symbol)> next, HashSet<string> seen, string exchange, string symbol)
    {
        // Keys are trimmed and upper-cased, e.g. "MCX|GOLDMINI". An empty symbol is dropped, while
        // an empty exchange is kept.
        var ex = (exchange ?? "").Trim().ToUpperInvariant();
        var sym = (symbol ?? "").Trim().ToUpperInvariant();
        if (sym.Length == 0)
            return;
        var key = $"{ex}|{sym}";
        if (seen.Add(key))
            next.Add((ex, sym));
        // Alias twin: track it too so the feed returns it.
        if (MiniAlias.TryGetValue(sym, out var twin) && seen.Add($"{twin.Exchange}|{twin.Symbol}"))
            next.Add((twin.Exchange, twin.Symbol));
    }

    private async Task PollWatchAsync()
    {
        // Errors are swallowed, so Rows keeps its last good value and Updated fires only after a
        // successful parse.
        if (_watchBusy || _preview) return;
        _watchBusy = true;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            using var doc = await _api.GetJsonAsync(WatchPath, cts.Token);
            Rows = MarketWatchData.Parse(doc.RootElement).Rows;
            Updated?.Invoke();
        }
        catch (Exception)
        {
        }
        finally
        {
            _watchBusy = false;
        }
    }

    /// <summary>
    /// Any failed chunk faults WhenAll, so the whole cycle is dropped and PositionQuotes keeps its
    /// previous value. An empty result also keeps the previous value.
    /// </summary>
    private async Task PollPositionsAsync()
    {
        if (_posBusy || _preview) return;
        List<(string Exchange, string Symbol)> tracked;
        lock (_gate) tracked = _tracked;
        if (tracked.Count == 0) return;

        _posBusy = true;
        try
        {
            // Group by exchange; backend symbols= is an exchange-scoped filter.
            // Chunk so one quote request stays small.
            var byEx = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (ex, sym) in tracked)
            {
                if (!byEx.TryGetValue(ex, out var syms))
                    byEx[ex] = syms = new();
                if (!syms.Contains(sym, StringComparer.OrdinalIgnoreCase))
                    syms.Add(sym);
            }
            var merged = new List<WatchRow>();
            var tasks = new List<Task<List<WatchRow>>>();
            foreach (var (ex, syms) in byEx)
            {
                // Chunks hold 40 symbols and run concurrently. For example, 95 symbols give three
                // requests of 40, 40 and 15.
                for (int i = 0; i < syms.Count; i += 40)
                {
                    var chunk = syms.Skip(i).Take(40).ToList();
                    tasks.Add(FetchSymbolChunkAsync(ex, chunk));
                }
            }
            foreach (var part in await Task.WhenAll(tasks))
                merged.AddRange(part);
            if (merged.Count > 0)
            {
                PositionQuotes = merged;
                Updated?.Invoke();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _posBusy = false;
        }
    }

    private async Task<List<WatchRow>> FetchSymbolChunkAsync(string exchange, List<string> symbols)
    {
        var path = "api/market/live?symbols=" + Uri.EscapeDataString(string.Join(",", symbols))
                + "&slim=1&limit=" + Math.Min(80, Math.Max(40, symbols.Count * 4));
        // An empty exchange or "ALL" sends no category filter.
        if (exchange.Length > 0 && exchange != "ALL")
            path += "&category=" + Uri.EscapeDataString(exchange);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        using var doc = await _api.GetJsonAsync(path, cts.Token);
        return MarketWatchData.Parse(doc.RootElement).Rows;
    }

    /// <summary>
    /// Find live row by instrument key, else by exchange+symbol, in the watchlist
    /// and position caches; merges quotes the watchlist row lacks.
    /// </summary>
    public WatchRow? Find(string exchange, string symbol, string instrumentKey)
    {
        var fromWatch = FindIn(Rows, exchange, symbol, instrumentKey);
        var fromPos = FindIn(PositionQuotes, exchange, symbol, instrumentKey);
        if (fromWatch == null) return fromPos;
        if (fromPos == null) return fromWatch;
        // Prefer watchlist row but merge quotes from position cache when watch lacks them.
        return fromWatch with
        {
            Bid = fromWatch.Bid > 0 ? fromWatch.Bid : fromPos.Bid,
            Ask = fromWatch.Ask > 0 ? fromWatch.Ask : fromPos.Ask,
            Ltp = fromWatch.Ltp > 0 ? fromWatch.Ltp : fromPos.Ltp,
            BuyQty = fromWatch.BuyQty > 0 ? fromWatch.BuyQty : fromPos.BuyQty,
            SellQty = fromWatch.SellQty > 0 ? fromWatch.SellQty : fromPos.SellQty,
            InstrumentKey = fromWatch.InstrumentKey.Length > 0 ? fromWatch.InstrumentKey : fromPos.InstrumentKey,
        };
    }

    /// <summary>
    /// Lookup order is: exact instrument key, then exact symbol on the same exchange, then the mini
    /// twin on the twin's exchange, then the first-word match on the same exchange. A match on
    /// another exchange is used only when exactly one row matches across all exchanges.
    /// </summary>
    private static WatchRow? FindIn(IReadOnlyList<WatchRow> rows, string exchange, string symbol, string instrumentKey)
    {
        if (rows.Count == 0)
            return null;
        if (instrumentKey.Length > 0)
        {
            foreach (var r in rows)
            {
                if (r.InstrumentKey.Length > 0
                    && r.InstrumentKey.Equals(instrumentKey, StringComparison.OrdinalIgnoreCase))
                    return r;
            }
        }
        var want = (symbol ?? "").Trim();
        var root = (want.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? want).Trim();
        WatchRow? exSym = null;
        WatchRow? exRoot = null;
        int rootHits = 0;
        WatchRow? anyRoot = null;
        foreach (var r in rows)
        {
            var symEq = r.Symbol.Equals(want, StringComparison.OrdinalIgnoreCase);
            // Match the first word too, so "GOLDM ..." finds the watchlist's
            // "GOLDM" row.
            var symRoot = !symEq && r.Symbol.Equals(root, StringComparison.OrdinalIgnoreCase);
            if (!symEq && !symRoot)
                continue;
            rootHits++;
            anyRoot = r;
            if (!r.Exchange.Equals(exchange, StringComparison.OrdinalIgnoreCase))
                continue;
            if (symEq)
                exSym = r;
            else
                exRoot ??= r;
        }
        if (exSym != null) return exSym;
        // Mini/full alias: position symbol GOLDMINI maps to watch GOLDM.
        if (MiniAlias.TryGetValue(want, out var twin) || MiniAlias.TryGetValue(root, out twin))
        {
            foreach (var r in rows)
            {
                if (r.Symbol.Equals(twin.Symbol, StringComparison.OrdinalIgnoreCase)
                    && r.Exchange.Equals(twin.Exchange, StringComparison.OrdinalIgnoreCase))
                    return r;
            }
        }
        if (exRoot != null) return exRoot;
        if (rootHits == 1) return anyRoot;
        // No safe match — caller shows static price instead of another segment's quote.
        return null;
    }

    /// <summary>Exit at executable side (SELL→Ask, BUY→Bid), LTP fallback.</summary>
    public static double ExitPrice(WatchRow q, string side)
    {
        // A side other than SELL is treated as BUY. A zero or negative quote on the needed side
        // falls back to LTP.
        if (string.Equals(side, "SELL", StringComparison.OrdinalIgnoreCase))
            return q.Ask > 0 ? q.Ask : q.Ltp;
        return q.Bid > 0 ? q.Bid : q.Ltp;
    }

    /// <summary>
    /// Revalues P/L at a new price: scales the previous P/L by the change in
    /// distance from the average price. Falls back to the qty*lot formula
    /// without a usable prior; keeps the previous P/L when no price is given.
    /// </summary>
    public static double Revalue(string side, double qty, double avg, double oldPx, double oldPl, double px, double lot)
    {
        if (px <= 0) return oldPl;
        lot = lot > 0 ? lot : 1;
        double sign = string.Equals(side, "SELL", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
        // A prior is used only when dividing by (oldPx - avg) is defined and there is a non-zero
        // P/L to scale.
        if (oldPx > 0 && Math.Abs(oldPx - avg) > 1e-7 && Math.Abs(oldPl) > 1e-7)
            return oldPl * (px - avg) / (oldPx - avg);
        return (px - avg) * qty * lot * sign;
    }

    public void Dispose()
    {
        _watchTimer.Stop();
        _posTimer.Stop();
        _watchTimer.Dispose();
        _posTimer.Dispose();
    }
}
