using System.Net.Http;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>Active Reports ▸ Account Summary: the signed-in user's ledger (credit/debit/
/// type/closing) — Filter by From/To dates, a Username dropdown (All Users), Submit.
/// Reads the `/api/admin/reports/account-summary` JSON.</summary>
public sealed class AccountSummaryPage : ReportPageBase
{
    /// <summary>
    /// The default range covers 14 days, today included: today minus 13 through today.
    /// </summary>
    private readonly DateTimePicker _from = MakeDate(DateTime.Today.AddDays(-13));
    private readonly DateTimePicker _to = MakeDate(DateTime.Today);
    private readonly ComboBox _user = MakeCombo();
    private readonly CheckBox _pl = Check("P/L"), _brk = Check("Brk"), _other = Check("Other"),
        _opening = Check("With Opening");
    /// <summary>
    /// Id 0 stands for "All Users". ViewAsync adds user_id only for Id &gt; 0.
    /// </summary>
    private readonly UserOption _all = new(0, "All Users");
    /// <summary>Account opened straight from a client drilldown — its ledger, date-filterable.</summary>
    private readonly UserListRow? _focus;
    private List<LedgerRow> _loaded = new();
    private double _openBal;
    /// <summary>username → role label, from user-list, to fill the "User Type" column the
    /// account-summary print doesn't carry (it only knows the primary account).</summary>
    private Dictionary<string, string> _types = new(StringComparer.OrdinalIgnoreCase);

    protected override string ReportTitle => "Account Summary";
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs =>
    [
        ("No.", 4f, 46), ("Date & Time", 16f, 150), ("Username", 12f, 110), ("User Type", 8f, 80),
        ("Type", 10f, 100), ("Debit", 9f, 80), ("Credit", 9f, 80), ("Closing", 10f, 90),
    ];

    public AccountSummaryPage(ApiClient api, Session session, UserListRow? focus = null) : base(api, session)
    {
        _focus = focus;

        AddField("From :", _from);
        AddField("To :", _to);
        AddField("Username :", _user);
        AddField("", _pl);
        AddField("", _brk);
        AddField("", _other);
        AddField("", _opening);
        Build();

        // Starts on the signed-in account — the user list fills in the dropdown beneath it,
        // and with one of your own connections in it, that 'me' row is replaced in place.
        var self = FocusUser() ?? new UserOption(session.UserId,
            (string.IsNullOrWhiteSpace(session.SystemId) ? session.Name : session.SystemId).ToUpperInvariant());
        // The fallback label is SystemId when set, else Name, upper-cased.
        if (_focus != null)
        {
            // Opened FOR one client (drilldown): just that account — no dealer-wide
            // options, which would invite a report nobody asked for.
            SetItems(_user, new[] { self });
        }
        else
        {
            SetItems(_user, new[] { _all, self });
            // On an empty label the selection stays on index 0, which is All Users.
            if (_user.Items.Count > 1 && self.Label.Length > 0)
            {
                _user.SelectedIndex = 1;
            }
        }
        // Columns 5–7 are Debit, Credit and Closing, in ColumnDefs order.
        for (var c = 5; c <= 7; c++)
        {
            Grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        // Keeps From on or before To. The picker being edited drags the other one along. That
        // second change re-enters this check, which then passes, so it does not loop.
        _from.ValueChanged += (_, _) => { if (_to.Value.Date < _from.Value.Date) _to.Value = _from.Value; };
        _to.ValueChanged += (_, _) => { if (_from.Value.Date > _to.Value.Date) _from.Value = _to.Value; };
        // P/L / Brk / Other / opening are display-only filters over the loaded ledger.
        foreach (var filter in new[] { _pl, _brk, _other, _opening })
        {
            // Re-renders the cached rows without a new request. It does nothing until a load has
            // produced rows or an opening balance.
            filter.CheckedChanged += (_, _) => { if (_loaded.Count > 0 || _openBal != 0) Show(Filtered()); };
        }
        SetRecords(0);
    }

    protected override async Task StartAsync()
    {
        try
        {
            var users = Preview ? UserListData.ToOptions(UserListData.Sample()) : await FetchUsersAsync();
            if (!IsDisposed)
            {
                // Keep the dropdown entry already chosen — otherwise the opened connection would get
                // replaced by 'me' here, leaving the status line showing someone else entirely.
                var keep = FocusUser() ?? _user.SelectedItem as UserOption;
                if (_focus != null)
                {
                    // Opened FOR one client (drilldown): only that account, nobody else's.
                    var self = users.FirstOrDefault(x => x.Id == _focus.Id) ?? keep!;
                    // If the focused id is missing from the fetched list, the current selection is
                    // put first. If there is no selection either, the list is shown unchanged.
                    SetItems(_user, self == null ? users : new[] { self }.Concat(users.Where(x => x.Id != self.Id)).ToList(), self);
                }
                else
                {
                    SetItems(_user, new[] { _all }.Concat(users).ToList(), keep);
                }
            }
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // A failed user list does not stop the drilldown load below.
            SetStatus(ErrorText(ex), error: true);
        }
        // Opened FOR a client (client list ▸ magnifier): load that account's ledger
        // straight away rather than waiting for Submit — the work is already done off
        // the row the drilldown carries.
        if (_focus != null)
        {
            // This awaits ViewAsync, which returns at once if a load is already Busy.
            await ViewAsync();
        }
    }

    protected override async Task ViewAsync()
    {
        // Guards against a second load starting while one is still running.
        if (Busy)
        {
            return;
        }
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…", error: false);
        try
        {
            // Print ▸ Account Summary, rendered natively. Preview substitutes a two-row
            // sample so the screenshot is about the page, not an empty ledger.
            if (Preview)
            {
                await Task.Delay(80);
                _loaded = Sample();
                _openBal = 0;
                var subject = _focus?.Username ?? "CL90";
                _types = new(StringComparer.OrdinalIgnoreCase) { [subject] = "Client" };
            }
            else
            {
                // Period text, e.g. "2024-03-01 To 2024-03-14", escaped into the query.
                var period = _from.Value.ToString("yyyy-MM-dd") + " To " + _to.Value.ToString("yyyy-MM-dd");
                var url = $"api/admin/reports/account-summary?period={Uri.EscapeDataString(period)}";
                if (_user.SelectedItem is UserOption picked && picked.Id > 0)
                {
                    url += $"&user_id={picked.Id}";
                }
                using (var doc = await Api.GetJsonAsync(url))
                {
                    var (rows, users, opening) = AccountSummaryData.Parse(doc.RootElement);
                    _loaded = rows;
                    _openBal = opening;
                    // Fills the dropdown from the report's own user list only when it holds at
                    // most one entry. The selection is kept by id; otherwise it falls back to All
                    // Users.
                    if (users.Count > 0 && _user.Items.Count <= 1)
                    {
                        var keep = _user.SelectedItem as UserOption;
                        var chosen = keep != null && keep.Id > 0 ? users.FirstOrDefault(x => x.Id == keep.Id) : null;
                        SetItems(_user, new[] { _all }.Concat(users).ToList(), chosen ?? _all);
                    }
                }
                // Role labels for the "User Type" column — one more request; a failure
                // just leaves that column to the data's own.
                try
                {
                    using var names = await Api.GetJsonAsync("api/admin/reports/user-list?scope=all");
                    _types = UserListData.Parse(names.RootElement)
                        .ToDictionary(r => r.Username, r => r.TypeLabel, StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception ex) when (IsNetworkError(ex))
                {
                    _types = new(StringComparer.OrdinalIgnoreCase);
                }
            }
            // The page may have closed during the awaits above; the grid must not be touched then.
            if (IsDisposed)
            {
                return;
            }
            Show(Filtered());
            SetStatus("");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            Grid.Rows.Clear();
            SetRecords(0);
            SetStatus(ErrorText(ex), error: true);
        }
        finally
        {
            // Busy and the button are only reset while the page still exists.
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    /// <summary>Apply the P/L / Brk / Other checkbox filters to the loaded ledger rows.</summary>
    private List<LedgerRow> Filtered() => _loaded.Where(r =>
    {
        // Order matters: any category containing "broker" counts as Brk, even if it also mentions
        // profit or loss. Anything unmatched, including an empty category, falls under Other.
        var cat = r.Category.ToLowerInvariant();
        if (cat.Contains("broker"))
        {
            return _brk.Checked;
        }
        if (cat.Contains("profit") || cat.Contains("loss") || cat == "p/l")
        {
            return _pl.Checked;
        }
        return _other.Checked;
    }).ToList();

    /// <summary>Render the ledger rows, with an optional leading Opening balance row.</summary>
    private void Show(IReadOnlyList<LedgerRow> rows)
    {
        // Up to two decimals, trailing zeros dropped: 427 → "427", 11000.5 → "11000.5".
        static string Money(double m) => m.ToString("0.##", Draw.In);

        Grid.SuspendLayout();
        Grid.Rows.Clear();
        int n = 1;
        // "With Opening": a leading row for the balance carried into the period. Drops
        // out on a zero balance — a blank-valued row repaints for nothing.
        if (_opening.Checked && Math.Abs(_openBal) > 0.0005)
        {
            // Owner is left blank when All Users is selected.
            var owner = _user.SelectedItem is UserOption ow && ow.Id > 0 ? ow.Label : "";
            // The opening row carries the From date, not a posting time.
            var openingIndex = Grid.Rows.Add(n.ToString(Draw.In), _from.Value.ToString("dd MMM yyyy HH:mm:ss", Draw.In),
                owner, "", "Opening", "", "", Money(_openBal));
            PaintClose(Grid.Rows[openingIndex].Cells[7], _openBal);
            n++;
        }
        foreach (var r in rows)
        {
            // A role from user-list wins. When the username is not found, the row's own UserType
            // is used.
            _types.TryGetValue(r.Username, out var userType);
            var idx = Grid.Rows.Add(n.ToString(Draw.In), r.When?.ToString("dd MMM yyyy HH:mm:ss", Draw.In) ?? "",
                r.Username, userType ?? r.UserType, r.Type.Length > 0 ? r.Type : r.Category,
                Money(r.Debit), Money(r.Credit), Money(r.Closing));
            // Debit and credit are coloured only above 0.0005, so a zero posting keeps the default
            // colour.
            if (r.Debit > 0.0005)
            {
                Grid.Rows[idx].Cells[5].Style.ForeColor = Theme.Down;
            }
            if (r.Credit > 0.0005)
            {
                Grid.Rows[idx].Cells[6].Style.ForeColor = Theme.Up;
            }
            PaintClose(Grid.Rows[idx].Cells[7], r.Closing);
            n++;
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
        // The count includes the opening row when it is shown.
        SetRecords(Grid.Rows.Count);
    }

    protected override void ClearFilters()
    {
        _from.Value = DateTime.Today.AddDays(-13);
        _to.Value = DateTime.Today;
        if (_user.Items.Count > 0)
        {
            var me = FocusUser();  // opened account → keep it; else the signed-in one
            var found = me == null ? -1 : _user.Items.IndexOf(me);
            // With no focused entry, index 1 is chosen: the signed-in entry after All Users. A
            // drilldown has only index 0.
            _user.SelectedIndex = found >= 0 ? found : (_focus == null && _user.Items.Count > 1 ? 1 : 0);
        }
        // All filters go back on, matching the default in Check.
        _pl.Checked = _brk.Checked = _other.Checked = _opening.Checked = true;
        _loaded.Clear();
        _openBal = 0;
        Grid.Rows.Clear();
        SetRecords(0);
        SetStatus("");
    }

    /// <summary>The opened account as a dropdown entry — unless opened "for all", in
    /// which case the dropdown list stays in charge of who the report is run for.</summary>
    private UserOption? FocusUser()
    {
        // An Id of 0 or below counts as no focus.
        if (_focus == null || _focus.Id <= 0)
        {
            return null;
        }
        var label = _focus.Username.Length > 0 ? _focus.Username : _focus.Name;
        return new UserOption(_focus.Id, label.ToUpperInvariant());
    }

    private static void PaintClose(DataGridViewCell cell, double value) =>
        cell.Style.ForeColor = value < -0.0005 ? Theme.Down
            : Theme.TextDark;

    /// <summary>Preview-only ledger: one trade's pair of postings, in the print's order.</summary>
    private static List<LedgerRow> Sample()
    {
        var when = new DateTime(2026, 10, 5);
        return new List<LedgerRow>
        {
            new() { When = when, Username = "CL90", UserType = "Client", Type = "Brokerage [O]", Category = "brokerage", Debit = 427, Credit = 0, Closing = -427 },
            new() { When = when, Username = "CL90", UserType = "Client", Type = "Profit/Loss [O]", Category = "profit", Debit = 11000, Credit = 0, Closing = -11427 },
        };
    }

    private static DateTimePicker MakeDate(DateTime day) => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "M/d/yyyy", Value = day, MaxDate = DateTime.Today.AddDays(1)
    };

    private static CheckBox Check(string text) => new()
    {
        Text = text, Checked = true, AutoSize = false, BackColor = Color.Transparent,
        Font = Theme.Ui(9f),
    };
}
