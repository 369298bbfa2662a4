/*
 * Shows one user's coin ledger as a grid with a running balance, and lets an operator post a
 * credit or debit against that user. ViewAsync reads the user's live coin_balance, falling back to
 * the list row's Credit, and then fetches the whole ledger. Parse sorts the rows by id and works
 * the balances backward from that figure. Only after that does the date range trim what Show puts
 * in the grid, so opening and closing values still reflect the full history. SubmitAsync posts the
 * change and then reloads through ViewAsync, and the Busy flag keeps the two from running at the
 * same time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// User Details → Credit. A running ledger for one user.
///
/// Reference data comes from GET /api/ledger/transactions?user_id=N — crediting a
/// user through POST /api/coins/update stamps exactly this ledger, so the rows and
/// the running balance reconcile to the user's coin_balance.</summary>
public sealed class UserDetailsCreditPage : ReportPageBase
{
    private readonly Session _session;
    /// <summary>
    /// The selected user: its Id keys every request, and its Credit is the balance used when the
    /// user lookup fails on the network.
    /// </summary>
    private readonly UserListRow _focus;

    private readonly ComboBox _operation = MakeCombo();
    /// <summary>
    /// Read-only; after a view it shows the highest ledger id, otherwise "0".
    /// </summary>
    private readonly TextBox _ref = Box();
    private readonly TextBox _amount = Box();
    private readonly TextBox _comment = Box();
    private readonly RadioButton _credit;
    private readonly RadioButton _debit;
    private readonly Button _submit;
    private readonly DateTimePicker _from = MakeDate(DateTime.Today);
    private readonly DateTimePicker _to = MakeDate(DateTime.Today);
    private readonly Panel _typeRow;

    /// <summary>
    /// Closing balance of the newest ledger row, refreshed on each view before Parse runs.
    /// </summary>
    private double _balance;

    protected override string ReportTitle => "Credit";
    protected override int FilterWidthDip => 214;
    protected override int LabelWidthDip => 84;

    /// <summary>
    /// Column order matters: the constructor right-aligns indices 1–4, and Show colours cells 2 and
    /// 3.
    /// </summary>
    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => new[]
    {
        ("Date Time",      16f, 150),
        ("Opening",        10f,  80),
        ("Credit",         10f,  80),
        ("Debit",          10f,  80),
        ("Closing",        10f,  80),
        ("Comment",        22f, 160),
        ("Transaction By", 14f, 120),
    };

    public UserDetailsCreditPage(ApiClient api, Session session, UserListRow focus) : base(api, session)
    {
        _session = session;
        _focus = focus;

        _ref.ReadOnly = true;
        _ref.Text = "0";

        _credit = new RadioButton { Text = "Credit", Checked = true, AutoSize = true, BackColor = Color.Transparent };
        _debit  = new RadioButton { Text = "Debit",  AutoSize = true, BackColor = Color.Transparent };
        _submit = new Button { Text = "Submit" };

        _typeRow = new Panel { BackColor = Color.Transparent };
        _typeRow.Controls.Add(_credit);
        _typeRow.Controls.Add(_debit);

        AddField("Operation :", _operation);
        AddField("Credit Ref :", _ref);
        AddField("Amount :", _amount);
        AddField("Comment :", _comment);
        AddField("Trans Type :", _typeRow);
        AddField("From :", _from);
        AddField("To :", _to);

        // The Submit button sits slightly higher than a regular row, so it
        // hugs the To date instead of being misread as an eighth filter row.
        StatusGap = 70;
        FilterPanel.Controls.Add(_submit);
        // Positions the radio buttons inside _typeRow and gives Submit the full filter width at
        // the row position it is handed.
        ExtraLayout = (y, fx, fw) =>
        {
            _credit.Location = new Point(0, S(2));
            _debit.Location  = new Point(S(78), S(2));
            _submit.SetBounds(fx, y - S(4), fw, S(26));
        };

        Build();

        Style(_submit, Color.FromArgb(34, 160, 64), Color.White);
        _submit.Click += async (_, _) => await SubmitAsync();
        ViewButton.Text = "View";

        SetItems(_operation, new[] { "Credit Reference" });

        // Amounts are numbers worth aligning right.
        for (int c = 1; c <= 4; c++) Grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        // Keeps From no later than To. Moving From to 3/9 while To is 3/5 drags To to 3/9, and the
        // handler on the next line does the reverse.
        _from.ValueChanged += (_, _) => { if (_to.Value.Date < _from.Value.Date) _to.Value = _from.Value; };
        _to.ValueChanged   += (_, _) => { if (_from.Value.Date > _to.Value.Date) _from.Value = _to.Value; };
        _typeRow.Resize    += (_, _) =>
        {
            // Centres each radio button vertically, clamped to 0 when the row is shorter than the
            // button.
            _credit.Location = new Point(0, Math.Max(0, (_typeRow.Height - _credit.Height) / 2));
            _debit.Location  = new Point(S(78), Math.Max(0, (_typeRow.Height - _debit.Height) / 2));
        };
    }

    protected override async Task StartAsync() => await ViewAsync();

    protected override async Task ViewAsync()
    {
        // A second request while a load or save is running is ignored without a message.
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;
        SetStatus("Loading…", false);
        try
        {
            // Preview mode shows the empty sample and makes no network calls.
            if (Preview) { Show(Sample()); _ref.Text = "0"; SetStatus("", false); return; }

            // Only network errors during the user lookup fall back to this value; any other
            // failure leaves the lookup and propagates.
            _balance = _focus.Credit;
            try
            {
                using var u = await Api.GetJsonAsync("api/user/" + _focus.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (u.RootElement.TryGetProperty("user", out var node)) _balance = Num(node, "coin_balance");
            }
            catch (Exception ex) when (IsNetworkError(ex)) { /* closing balance falls back to the list row */ }

            using var doc = await Api.GetJsonAsync("api/ledger/transactions?user_id=" + _focus.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The whole ledger is balanced before date filtering, so a filtered view still opens
            // at the true historical balance.
            var rows = Parse(doc.RootElement, _balance);
            // Rows are sorted ascending by id, so the last one is the newest; an empty ledger
            // shows 0.
            long last = rows.Count > 0 ? rows[rows.Count - 1].Id : 0;
            _ref.Text = last.ToString(System.Globalization.CultureInfo.InvariantCulture);

            var from = _from.Value.Date;
            // The upper bound is the midnight after To, so the whole To day is included. If To is
            // 3/5, rows before 3/6 00:00 qualify. Rows without a parsed time are dropped.
            var to = _to.Value.Date.AddDays(1);
            Show(rows.Where(r => r.When is { } t && t >= from && t < to).ToList());
            SetStatus("", false);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // On failure the grid is emptied so stale rows are not mistaken for fresh data.
            Grid.Rows.Clear();
            SetStatus(ErrorText(ex), true);
        }
        finally
        {
            Busy = false;
            ViewButton.Enabled = true;
        }
    }

    protected override void ClearFilters()
    {
        // Resets inputs and the grid to defaults without reloading; a later View fetches again.
        _amount.Text = _comment.Text = "";
        _credit.Checked = true;
        _from.Value = _to.Value = DateTime.Today;
        _ref.Text = "0";
        Grid.Rows.Clear();
        SetStatus("", false);
    }

    /// <summary>Applies a credit or debit through the existing coins endpoint and
    /// refreshes the ledger, so the new row and the running balance come back
    /// straight from the backend rather than being invented here.</summary>
    private async Task SubmitAsync()
    {
        // Preview reports success without posting anything.
        if (Preview) { SetStatus("Credit updated.", false); return; }
        // The amount must be a whole number of at least 1 in invariant culture. "1,000", "0", "-5"
        // and "2.5" are all rejected, and direction comes from the radio buttons, not a sign.
        if (!long.TryParse(_amount.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long coins) || coins < 1)
        {
            SetStatus("Enter a valid amount.", true);
            return;
        }
        // Validation happens before the Busy check, so a bad amount is reported even during a
        // load.
        if (Busy) return;
        Busy = true;
        _submit.Enabled = false;
        SetStatus("Saving…", false);
        try
        {
            bool add = _credit.Checked;
            // The count is sent as both coins and amount; type carries the comment, or a default
            // text when the comment is blank.
            await Api.PostJsonAsync("api/coins/update", new
            {
                user_id = _focus.Id,
                operation = add ? "add" : "remove",
                coins, amount = coins,
                type = _comment.Text.Trim().Length > 0 ? _comment.Text.Trim() : (add ? "Credit added" : "Debit applied"),
            });
            _amount.Text = _comment.Text = "";
            SetStatus(add ? "Credit added." : "Debit applied.", false);
            // Busy must be cleared here because ViewAsync returns at once while it is set. Submit
            // stays disabled until the reload finishes.
            Busy = false;
            await ViewAsync();
        }
        catch (Exception ex) when (IsNetworkError(ex)) { SetStatus(ErrorText(ex), true); }
        finally { Busy = false; _submit.Enabled = true; }
    }

    private void Show(List<CreditRow> rows)
    {
        string Money(double v) => v.ToString("N2", Draw.In);
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (var r in rows)
        {
            // Credit and Debit cells stay blank at or below 0.0005, so a zero-coin row shows only
            // its opening and closing.
            int i = Grid.Rows.Add(r.When?.ToString("M/d/yyyy hh:mm:ss tt", Draw.In) ?? "",
                Money(r.Opening), r.Credit > 0.0005 ? Money(r.Credit) : "",
                r.Debit > 0.0005 ? Money(r.Debit) : "", Money(r.Closing), r.Comment, r.By);
            if (r.Credit > 0.0005) Grid.Rows[i].Cells[2].Style.ForeColor = Theme.Up;
            if (r.Debit > 0.0005) Grid.Rows[i].Cells[3].Style.ForeColor = Theme.Down;
        }
        Grid.ClearSelection();
        Grid.ResumeLayout();
        // The count reflects the date-filtered rows, not the full ledger.
        SetRecords(rows.Count);
    }

    /// <summary>Orders the ledger and walks a running balance back from the user's
    /// current coin_balance: each row's closing is the next row's opening, and the
    /// newest row closes at the live balance. A credit (coins &gt;= 0) fills the Credit
    /// column, a debit (coins &lt; 0) the Debit column.</summary>
    private static List<CreditRow> Parse(System.Text.Json.JsonElement root, double closing)
    {
        var items = new List<System.Text.Json.JsonElement>();
        // Accepts data either as an array or as an object wrapping a nested data array; any other
        // shape yields no rows.
        if (root.TryGetProperty("data", out var data))
        {
            if (data.ValueKind == System.Text.Json.JsonValueKind.Array) items.AddRange(data.EnumerateArray());
            else if (data.ValueKind == System.Text.Json.JsonValueKind.Object &&
                     data.TryGetProperty("data", out var inner) &&
                     inner.ValueKind == System.Text.Json.JsonValueKind.Array) items.AddRange(inner.EnumerateArray());
        }
        var rows = new List<CreditRow>();
        foreach (var e in items)
        {
            double coins = Num(e, "coins");
            rows.Add(new CreditRow
            {
                Id = e.TryGetProperty("id", out var i) && i.TryGetInt64(out long v) ? v : 0,
                When = When(Str(e, "created_at")),
                Coins = coins,
                Comment = Str(e, "description"),
                By = Str(e, "by"),
            });
        }
        // Order is by id, not created_at, and the running balance depends on this order.
        rows.Sort((a, b) => a.Id.CompareTo(b.Id));

        double run = closing;
        // Walks newest to oldest. With closing 100 and ledger coins +50 then −20, the −20 row
        // closes at 100 and opens at 120 with Debit 20. The +50 row then closes at 120 and opens
        // at 70 with Credit 50.
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            var r = rows[i];
            r.Closing = run;
            r.Opening = run - r.Coins;
            // Zero counts as a credit here, but Show leaves it blank.
            if (r.Coins >= 0) r.Credit = r.Coins;
            else r.Debit = -r.Coins;
            run = r.Opening;
        }
        return rows;
    }

    private static List<CreditRow> Sample() => new();

    private static DateTime? When(string s)
    {
        // Empty or unparseable timestamps yield null, and such rows never pass the date filter.
        if (s.Length == 0) return null;
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.RoundtripKind, out var d)) return null;
        // Strings marked as UTC come back with Utc kind and are shifted to local time, so they
        // compare with the picker's local dates on one clock.
        return d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;
    }

    /// <summary>
    /// Returns string values as is and numbers as their raw JSON text; other kinds, missing
    /// properties or a non-object give "".
    /// </summary>
    private static string Str(System.Text.Json.JsonElement obj, string name) =>
        obj.ValueKind == System.Text.Json.JsonValueKind.Object && obj.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => v.GetString() ?? "",
                System.Text.Json.JsonValueKind.Number => v.ToString(),
                _ => "",
            }
            : "";

    /// <summary>
    /// Accepts a JSON number or a numeric string in invariant culture. "12.5" gives 12.5, while
    /// "abc", null or a missing property give 0.
    /// </summary>
    private static double Num(System.Text.Json.JsonElement obj, string name)
    {
        if (obj.ValueKind != System.Text.Json.JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetDouble(out double d)) return d;
        return v.ValueKind == System.Text.Json.JsonValueKind.String &&
               double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p)
            ? p
            : 0;
    }

    /// <summary>
    /// MaxDate set at construction caps both pickers at tomorrow's date as of page creation.
    /// </summary>
    private static DateTimePicker MakeDate(DateTime day) => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "M/d/yyyy",
        Value = day,
        MaxDate = DateTime.Today.AddDays(1),
    };

    private static TextBox Box() => new() { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };

    /// <summary>
    /// UseVisualStyleBackColor is turned off so the flat button actually paints with the given
    /// BackColor.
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
    /// Init-only members come from the JSON; the settable balance columns are filled afterward by
    /// Parse's backward walk.
    /// </summary>
    private sealed class CreditRow
    {
        public long Id { get; init; }
        public DateTime? When { get; init; }
        public double Coins { get; init; }            // signed delta: + credit, − debit
        public double Opening { get; set; }
        public double Credit { get; set; }
        public double Debit { get; set; }
        public double Closing { get; set; }
        public string Comment { get; init; } = "";
        public string By { get; init; } = "";
    }
}
