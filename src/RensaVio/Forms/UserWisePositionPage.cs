/*
 * Shows open positions from the backend, narrowed by user, exchange and symbol, with an optional
 * client-side threshold on P/L % and position days. ViewAsync builds the query, tries two
 * endpoints over several rounds while the backend reports it is warming, adds parent names from
 * the user list, refreshes the pick lists from the returned rows and keeps the narrowed rows in
 * _loaded. Show re-prices those rows with live quotes, then either updates the grid cells in place
 * or rebuilds the grid. Quote events, an 8-second reload timer, Apply and Clear all redraw through
 * Show, and _advance decides whether the threshold subset or every loaded row is drawn.
 */
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// "User Wise Position": open positions for all users or one chosen user, with a Main Filter,
/// an Advance Filter and the position table.
/// </summary>
public sealed class UserWisePositionPage : ReportPageBase
{
    protected override string ReportTitle => "User Wise Position";
    protected override string FilterHeading => "Main Filter";

    /// <summary>
    /// Index 0 of each combo is an "All …" entry, and ViewAsync treats SelectedIndex 0 as no
    /// filter.
    /// </summary>
    private const string AllExchanges = "All Exchanges";
    private const string AllSymbols = "All Symbols";

    /// <summary>
    /// Holds UserOption items, with _allUsers always placed first by SetItems.
    /// </summary>
    private readonly ComboBox _user = MakeCombo();
    private readonly ComboBox _exchange = MakeCombo();
    private readonly ComboBox _symbol = MakeCombo();

    // ---- Advance Filter (applied client-side to the loaded rows) ----
    private readonly NumericUpDown _pl = new()
    {
        DecimalPlaces = 2, Increment = 0.01m, Minimum = 0, Maximum = 100000m,
        Value = 2m, BackColor = Color.White,
    };
    /// <summary>
    /// Filtered keeps only rows whose Days is at least this value.
    /// </summary>
    private readonly NumericUpDown _days = new()
    {
        DecimalPlaces = 0, Increment = 1m, Minimum = 0, Maximum = 9999m, Value = 10m,
        BackColor = Color.White,
    };
    private readonly Button _apply = new() { Text = "Apply" };
    private readonly Button _advClear = new() { Text = "Clear" };
    private readonly Label _advHead = new() { Text = "Advance Filter", TextAlign = ContentAlignment.MiddleCenter };
    /// <summary>
    /// Set by Apply and cleared by Clear; reloads and quote ticks read it so the threshold subset
    /// survives redraws.
    /// </summary>
    private bool _advance;

    /// <summary>
    /// Show and the right-align list in the constructor address cells by index (2 Username, 5
    /// Symbol, 6 Position, 9–13 prices and P&amp;L), so reordering these entries means updating
    /// those indices too.
    /// </summary>
    protected override (string, float, int)[] ColumnDefs =>
    [
        ("PositionDate", 11, 100),
        ("PositionDays", 8, 90),
        ("Username", 11, 110),
        ("ParentUserName", 12, 120),
        ("Exchange", 8, 80),
        ("Symbol", 12, 110),
        ("Position", 8, 72),
        ("Quantity", 8, 76),
        ("Average Rate", 10, 100),
        ("Bid / Ask", 9, 80),
        ("Profit / Loss", 10, 100),
        ("% P&L", 7, 70),
        ("Realized P&L", 10, 100),
        ("Total P&L", 10, 90),
        ("Margin Used", 10, 100),
    ];

    /// <summary>
    /// Id 0 marks "no user": ViewAsync sends user_id and filters by UserId only when Id &gt; 0.
    /// </summary>
    private readonly UserOption _allUsers = new(0, "All Users");
    /// <summary>Full-precision rows from the last fetch (the source for the Advance Filter).</summary>
    private List<UserWiseRow> _loaded = [];
    /// <summary>
    /// When null, no feed is tracked and LiveRow passes a null quote to WithLiveQuote.
    /// </summary>
    private readonly LiveMarketHub? _quotes;
    /// <summary>
    /// Enabled only while the page is visible and not in Preview, as set in VisibleChanged.
    /// </summary>
    private readonly System.Windows.Forms.Timer _reload = new() { Interval = 8000 };

    public UserWisePositionPage(ApiClient api, Session session, LiveMarketHub? quotes = null)
        : base(api, session)
    {
        _quotes = quotes;
        AddField("Username :", _user);
        AddField("Exchange :", _exchange);
        AddField("Symbol :", _symbol);
        StatusGap = 188;  // fits Advance Filter (P/L % + Posi Days)

        // The base layout calls LayoutAdvance with a starting y, the field x and the field width.
        ExtraLayout = LayoutAdvance;
        Control[] advControls = [_advHead, _apply, _advClear];
        foreach (var c in advControls) FilterPanel.Controls.Add(c);
        // These labels are not kept in fields; LayoutAdvance finds them again by their exact text,
        // so renaming them breaks their placement.
        var plLbl = FieldLabel("P/L % :");
        var daysLbl = FieldLabel("Posi Days :");
        FilterPanel.Controls.Add(plLbl);
        FilterPanel.Controls.Add(_pl);
        FilterPanel.Controls.Add(daysLbl);
        FilterPanel.Controls.Add(_days);
        Build();

        StyleButton(_apply, Color.FromArgb(0, 140, 60));
        StyleButton(_advClear, Color.FromArgb(48, 48, 52));
        _advHead.Font = Theme.Ui(8.5f, FontStyle.Bold);
        _advHead.BackColor = Color.FromArgb(232, 232, 232);

        _apply.Click += async (_, _) =>
        {
            // With nothing loaded yet, Apply fetches first so the threshold has rows to work on.
            if (_loaded.Count == 0) await ViewAsync();
            _advance = true;
            Show(Filtered());
        };
        _advClear.Click += (_, _) =>
        {
            // Restores the same defaults as the field initializers, then shows every loaded row.
            _pl.Value = 2m;
            _days.Value = 10m;
            _advance = false;
            Show(_loaded);
            SetStatus("");
        };

        // until the first load only "All Users" is offered — it has no id (Id == 0), so the filter
        // query has no user_id at all and the backend lists every user's open positions.
        SetItems(_user, [_allUsers]);
        // ViewAsync later appends any exchange found in the rows that is missing from this list.
        SetItems(_exchange, [AllExchanges, .. RejectionData.KnownExchanges]);
        // The real symbols are filled in by ViewAsync from the loaded rows.
        SetItems(_symbol, [AllSymbols]);

        // right-align every numeric column.
        foreach (var i in new[] { 1, 7, 8, 9, 10, 11, 12, 13, 14 })
            Grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        SetRecords(0);

        // live quotes re-price the rows; the timer reloads the report while the page is visible.
        if (_quotes != null) _quotes.Updated += OnQuotes;
        // The Busy check stops a tick from starting a second load while one is running.
        _reload.Tick += async (_, _) => { if (Visible && !Busy && !Preview) await ViewAsync(); };
        VisibleChanged += (_, _) =>
        {
            _reload.Enabled = Visible && !Preview;
            // OnQuotes ignores ticks while the page is hidden, so the rows are re-priced as soon
            // as it shows again.
            if (Visible) OnQuotes();
        };
        Disposed += (_, _) =>
        {
            // Unsubscribing stops the hub from calling into this page after disposal.
            if (_quotes != null) _quotes.Updated -= OnQuotes;
            _reload.Dispose();
        };
    }

    private Label FieldLabel(string text) => new()
    {
        Text = text,
        Font = Theme.Ui(8.5f, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleRight,
        BackColor = Color.Transparent,
    };

    private static void StyleButton(Button b, Color color)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = color;
        b.ForeColor = Color.White;
        b.Font = Theme.Ui(8.5f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// The heading spans the whole panel at y, the two label/field rows follow at +30 and +32, and
    /// the buttons come +34 lower. For example, with S unscaled and fw = 200, halfW = 96, so Apply
    /// sits at fx and Clear at fx + 104.
    /// </summary>
    private void LayoutAdvance(int y, int fx, int fw)
    {
        int panelW = FilterPanel.Width;
        _advHead.SetBounds(0, y, panelW, S(22));
        int rowY = y + S(30);
        var advLabels = FilterPanel.Controls.OfType<Label>()
            .Where(l => l.Text is "P/L % :" or "Posi Days :").ToList();
        // If either label is not found by its text, the rows are skipped and the buttons sit
        // directly under the heading.
        if (advLabels.Count == 2)
        {
            advLabels[0].SetBounds(S(2), rowY, S(84), S(24));
            _pl.SetBounds(fx, rowY, fw, S(24));
            rowY += S(32);
            advLabels[1].SetBounds(S(2), rowY, S(84), S(24));
            _days.SetBounds(fx, rowY, fw, S(24));
            rowY += S(34);
        }
        int halfW = (fw - S(8)) / 2;
        _apply.SetBounds(fx, rowY, halfW, S(26));
        _advClear.SetBounds(fx + halfW + S(8), rowY, halfW, S(26));
    }

    protected override async Task StartAsync()
    {
        try
        {
            var users = Preview
                ? UserListData.ToOptions(UserListData.Sample())
                : await FetchUsersAsync();
            // The page may close during the await; "All Users" stays first and selected.
            if (!IsDisposed) SetItems(_user, [_allUsers, .. users], _allUsers);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // Only network errors are caught here; any other exception propagates.
            SetStatus(ErrorText(ex), error: true);
        }
    }

    protected override async Task ViewAsync()
    {
        // Timer ticks, Apply, Clear Filters and the View button all land here, and this guard lets
        // only one load run at a time.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…");

        var user = _user.SelectedItem as UserOption;
        // SelectedIndex 0 is the "All …" entry, so it maps to null, meaning no filter.
        string? exchange = _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;
        string? symbol = _symbol.SelectedIndex > 0 ? (string)_symbol.SelectedItem! : null;

        try
        {
            UserWisePositionData data;
            if (Preview)
            {
                await Task.Delay(80);
                data = UserWisePositionData.Sample();
            }
            else
            {
                // For example, user Id 7 and exchange "A B" give "user_id=7&exchange=A%20B" after
                // the trailing '&' is trimmed.
                var q = "";
                if (user is { Id: > 0 }) q += $"user_id={user.Id}&";
                if (exchange != null) q += $"exchange={Uri.EscapeDataString(exchange)}&";
                if (symbol != null) q += $"script={Uri.EscapeDataString(symbol)}&";
                q = q.TrimEnd('&');
                // Both endpoints take the same query and are tried in this order.
                string[] urls = ["api/trade/all-positions" + (q.Length > 0 ? "?" + q : ""),
                                 "api/admin/reports/open-positions" + (q.Length > 0 ? "?" + q : "")];
                data = new UserWisePositionData();
                bool resolved = false;
                // A round stops at the first non-warming answer. If that answer has rows the loop
                // ends, otherwise another round follows after 1.5 s, up to four rounds.
                for (var attempt = 0; attempt < 4 && !resolved; attempt++)
                {
                    foreach (var url in urls)
                    {
                        using var doc = await Api.GetJsonAsync(url);
                        // Each parse replaces data, so after the loop it holds the last answer
                        // received, even when no round resolved.
                        data = UserWisePositionData.Parse(doc.RootElement);
                        if (!data.Warming && data.Rows.Count > 0) { resolved = true; break; }
                        if (!data.Warming) break;
                    }
                    if (!resolved) await Task.Delay(1500);  // backend still warming — retry
                }

                // position rows carry no parent: pull each user's parent from the user list
                // so the grid can show it.
                try
                {
                    using var ul = await Api.GetJsonAsync("api/admin/reports/user-list?scope=all");
                    // Usernames are matched case-insensitively when parents are applied to the
                    // rows.
                    var parents = UserListData.Parse(ul.RootElement)
                        .ToDictionary(r => r.Username, r => r.Parent, StringComparer.OrdinalIgnoreCase);
                    data.ApplyParents(parents);
                }
                catch (Exception ex) when (IsNetworkError(ex)) { /* no parents: column stays blank */ }
            }

            // The page may have closed during the awaits above, so no controls are touched then.
            if (IsDisposed) return;

            // while the user list still holds only "All Users", fill it from the users this load
            // returned, keeping the picked user selected
            if (data.Users.Count > 0 && _user.Items.Count <= 1)
            {
                // The picked user stays selected only if this load returned a user with the same
                // Id.
                var keep = user is { Id: > 0 } ? data.Users.FirstOrDefault(u => u.Id == user.Id) : null;
                SetItems(_user, [_allUsers, .. data.Users], keep ?? _allUsers);
            }

            // The symbol list is rebuilt only when no symbol is picked, so an active pick is never
            // replaced. For example, "ABC 26JUN" and "ABC 31JUL" both offer "ABC".
            if (symbol == null)
            {
                // symbols are per contract (base + expiry); offer each distinct base only once.
                var symbols = data.Rows
                    .Select(r => r.Symbol.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? r.Symbol)
                    .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
                SetItems(_symbol, [AllSymbols, .. symbols]);
            }
            // Exchanges seen in the rows but missing from the combo are appended in sorted order,
            // keeping the current selection.
            var extraEx = data.Rows.Select(r => r.Exchange)
                .Where(x => x.Length > 0 && !_exchange.Items.Contains(x))
                .Distinct().OrderBy(x => x).ToList();
            if (extraEx.Count > 0)
            {
                string? prevEx = _exchange.SelectedItem as string;
                SetItems(_exchange, _exchange.Items.Cast<string>().Concat(extraEx).ToList(), prevEx);
            }

            // narrow by the page's Username / Exchange / Symbol picks, then keep the rows in
            // memory as the source for the Advance Filter.
            IEnumerable<UserWiseRow> view = data.Rows;
            // The server-side filters are applied again here, which also narrows Preview sample
            // data that was not filtered by the server.
            if (user is { Id: > 0 }) view = view.Where(r => r.UserId == user.Id);
            if (exchange != null) view = view.Where(r => string.Equals(r.Exchange, exchange, StringComparison.OrdinalIgnoreCase));
            // A row matches when its base symbol equals the pick or its full symbol starts with
            // the pick plus a space. For example, "ABC" matches "ABC 26JUN" but not "ABCD".
            if (symbol != null) view = view.Where(r => string.Equals(
                r.Symbol.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? r.Symbol,
                symbol, StringComparison.OrdinalIgnoreCase) || r.Symbol.StartsWith(symbol + " ", StringComparison.OrdinalIgnoreCase));
            _loaded = view.ToList();

            // start the live feed for every row's exchange/symbol, then draw.
            _quotes?.TrackRows(_loaded.Select(r => (r.Exchange, r.Symbol)));
            // A reload keeps an applied Advance Filter in effect.
            Show(_advance ? Filtered() : _loaded);
            SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // _loaded is left unchanged here, so a later quote tick or Apply can draw the
            // previously loaded rows again.
            Grid.Rows.Clear();
            SetRecords(0);
            SetStatus(ErrorText(ex), error: true);
        }
        finally
        {
            // After disposal the controls are not touched.
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    private List<UserWiseRow> Filtered()
    {
        double minPl = (double)_pl.Value;
        int minDays = (int)_days.Value;
        // Losses count by their size. The 0.0001 margin lets a row at -1.99995 % pass a threshold
        // of 2.
        return _loaded
            .Where(r => Math.Abs(r.PlPercent) + 0.0001 >= minPl && r.Days >= minDays)
            .ToList();
    }

    /// <summary>Live quote arrived: redraw the loaded rows (or the Advance Filter's subset)
    /// while the page is visible.</summary>
    private void OnQuotes()
    {
        // Before the first load there is nothing to re-price.
        if (IsDisposed || !Visible || _loaded.Count == 0) return;
        Show(_advance ? Filtered() : _loaded);
    }

    /// <summary>
    /// Looks up the quote by exchange, symbol and contract key.
    /// </summary>
    private UserWiseRow LiveRow(UserWiseRow r)
        => r.WithLiveQuote(_quotes?.Find(r.Exchange, r.Symbol, r.ContractKey));

    /// <summary>Fill the grid from full-precision rows — used by both the initial load and the
    /// Advance Filter Apply, so money cells keep their decimals. When the grid already shows the
    /// same rows in the same order, only their changing cells are updated in place (what the
    /// user sorted or scrolled by survives a live-quote tick).</summary>
    private void Show(IReadOnlyList<UserWiseRow> rows)
    {
        var priced = rows.Select(LiveRow).ToList();

        // The in-place path runs when the row count matches and every grid row still shows the
        // same username and symbol in the same position. Only the price and P&L cells and their
        // colours change, so sorting and scrolling survive.
        if (Grid.Rows.Count == priced.Count && priced.Count > 0)
        {
            bool sameOrder = true;
            for (int i = 0; i < priced.Count; i++)
            {
                var r = priced[i];
                var row = Grid.Rows[i];
                if (!string.Equals(Convert.ToString(row.Cells[2].Value), r.Username, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Convert.ToString(row.Cells[5].Value), r.Symbol, StringComparison.OrdinalIgnoreCase))
                { sameOrder = false; break; }
                row.Cells[9].Value = Money(r.Cmp);
                row.Cells[10].Value = Money(r.Pl);
                row.Cells[11].Value = Money(r.PlPercent) + "%";
                row.Cells[13].Value = Money(r.TotalPl);
                // Values under 0.005 in magnitude print as 0.00 with N2, so they get the neutral
                // colour rather than up or down.
                Color c = Math.Abs(r.Pl) < 0.005 ? Theme.TextDark
                        : r.Pl > 0 ? Theme.Up : Theme.Down;
                row.Cells[10].Style.ForeColor = c;
                row.Cells[11].Style.ForeColor = c;
                row.Cells[13].Style.ForeColor = Math.Abs(r.TotalPl) < 0.005 ? Theme.TextDark
                        : r.TotalPl > 0 ? Theme.Up : Theme.Down;
            }
            if (sameOrder) { SetRecords(priced.Count); return; }
        }

        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var r in priced)
        {
            int i = Grid.Rows.Add(
                r.PositionDate?.ToString("dd-MM-yyyy", Draw.In) ?? "", r.Days.ToString(Draw.In),
                r.Username, r.Parent, r.Exchange, r.Symbol,
                r.Side, r.Qty.ToString("0.##", Draw.In),
                Money(r.Avg), Money(r.Cmp), Money(r.Pl), Money(r.PlPercent) + "%",
                Money(r.Realized), Money(r.TotalPl), Money(r.Margin));
            var row = Grid.Rows[i];
            // Only "BUY" and "SELL" get a colour and bold text; any other side keeps the default
            // style.
            if (r.Side is "BUY" or "SELL")
            {
                row.Cells[6].Style.ForeColor = r.Side == "BUY" ? Theme.Up : Theme.Down;
                row.Cells[6].Style.Font = Theme.Ui(9f, FontStyle.Bold);
            }
            Color c = Math.Abs(r.Pl) < 0.005 ? Theme.TextDark
                    : r.Pl > 0 ? Theme.Up : Theme.Down;
            row.Cells[10].Style.ForeColor = c;
            row.Cells[11].Style.ForeColor = c;
            row.Cells[13].Style.ForeColor = Math.Abs(r.TotalPl) < 0.005 ? Theme.TextDark
                    : r.TotalPl > 0 ? Theme.Up : Theme.Down;
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
        SetRecords(rows.Count);
    }

    /// <summary>
    /// Two decimals with group separators, formatted with the Draw.In culture.
    /// </summary>
    private static string Money(double v) => v.ToString("N2", Draw.In);

    protected override void ClearFilters()
    {
        // Each non-empty combo goes back to its "All …" entry before the reload.
        if (_user.Items.Count > 0) _user.SelectedIndex = 0;
        if (_exchange.Items.Count > 0) _exchange.SelectedIndex = 0;
        if (_symbol.Items.Count > 0) _symbol.SelectedIndex = 0;
        _ = ViewAsync();  // reload with no user filter (all users)
    }
}
