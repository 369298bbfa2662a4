/*
 * Shows a report of users who have CF margin turned on, filtered by an admin/master and an
 * exchange. StartAsync fills the master dropdown, from sample data in preview or from a fetch, and
 * then runs ViewAsync. ViewAsync builds a query path, parses the response into rows and adds any
 * masters or exchanges the response reveals to the dropdowns. It then fills the grid. _shown holds
 * the rows in grid order, so a click on the icon or username cell opens a modal detail dialog for
 * that user. Busy blocks overlapping loads, and each await is followed by an IsDisposed check
 * before controls are touched.
 */
using System.Drawing.Drawing2D;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

public sealed class CfMarginUsersPage : ReportPageBase
{
    protected override string ReportTitle => "CF Margin On Users";
    protected override bool ShowExport => false;

    protected override (string Header, float Fill, int MinDip)[] ColumnDefs => new[]
    {
        ("View", 8f, 60), ("User", 22f, 140), ("Parent User", 22f, 140),
    };

    private const string AllExchanges = "All Exchanges";

    private readonly ComboBox _master = MakeCombo();
    private readonly ComboBox _exchange = MakeCombo();
    /// <summary>
    /// Id 0 marks "no user filter": ViewAsync adds user_id only when the selected Id is above zero.
    /// </summary>
    private readonly UserOption _allMasters = new(0, "All Admins / Masters");
    private Bitmap? _viewIcon;
    /// <summary>
    /// Matches grid rows index for index; CellClick uses e.RowIndex directly into this list.
    /// </summary>
    private List<CfUser> _shown = new();

    public CfMarginUsersPage(ApiClient api, Session session) : base(api, session)
    {
        AddField("Username :", _master);
        AddField("Exchange :", _exchange);
        Build();

        // Until StartAsync loads users, the list holds only this entry; ViewAsync treats a count
        // of one or fewer as "masters not yet loaded".
        SetItems(_master, new[] { _allMasters }, null);
        // AllExchanges is index 0, which ViewAsync reads as no exchange filter.
        SetItems(_exchange, new[] { AllExchanges }.Concat(RejectionData.KnownExchanges).ToList(), null);

        // Replace the first column with an image column for the View icon.
        Grid.Columns.RemoveAt(0);
        // The text column from ColumnDefs is replaced so column 0 can hold the bitmap from
        // ViewIcon.
        Grid.Columns.Insert(0, new DataGridViewImageColumn
        {
            HeaderText = "View",
            FillWeight = 8,
            MinimumWidth = S(60),
            ImageLayout = DataGridViewImageCellLayout.Normal,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter },
        });

        Grid.Columns[1].DefaultCellStyle.Font = new Font(Theme.Ui(9f), FontStyle.Underline);
        Grid.Columns[1].DefaultCellStyle.ForeColor = Theme.TextDark;

        Grid.CellClick += (_, e) =>
        {
            // RowIndex -1 is the header; columns 0 and 1 (icon and username) open the dialog.
            if (e.RowIndex >= 0 && e.RowIndex < _shown.Count && e.ColumnIndex <= 1)
                ShowDetails(_shown[e.RowIndex]);
        };
        Grid.CellMouseMove += (_, e) =>
            Grid.Cursor = e.RowIndex >= 0 && e.ColumnIndex <= 1 ? Cursors.Hand : Cursors.Default;

        ViewButton.Text = "Apply";
    }

    protected override async Task StartAsync()
    {
        // Populate the master dropdown.
        try
        {
            List<UserOption> users = Preview
                ? UserListData.ToOptions(UserListData.Sample())
                : await FetchUsersAsync();
            if (IsDisposed) return;
            SetItems(_master, new[] { _allMasters }.Concat(users).ToList(), _allMasters);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // A failed user fetch only sets the status, and the report load below still runs.
            SetStatus(ErrorText(ex), true); // report below may succeed
        }

        await ViewAsync();
    }

    protected override async Task ViewAsync()
    {
        if (Busy) return;
        Busy = true;
        ViewButton.Enabled = false;

        UserOption? master = _master.SelectedItem as UserOption;
        // Index 0 is AllExchanges, so the result is null and no exchange parameter is sent.
        string? exch = _exchange.SelectedIndex > 0 ? (string)_exchange.SelectedItem! : null;

        try
        {
            CfMarginData data;
            if (Preview)
            {
                await Task.Delay(100);
                data = CfMarginData.Sample();
            }
            else
            {
                string path = "api/admin/reports/cf-margin-users?";
                if (master is { Id: > 0 }) path += $"user_id={master.Id}&";
                if (exch is not null) path += "exchange=" + Uri.EscapeDataString(exch);

                // Master Id 7 with "NSE" gives "...?user_id=7&exchange=NSE". With only a master,
                // the trailing '&' is trimmed. With neither, the bare '?' is trimmed.
                using var doc = await Api.GetJsonAsync(path.TrimEnd('&', '?'));
                data = CfMarginData.Parse(doc.RootElement);
            }

            if (IsDisposed) return;

            // Masters from the response fill the dropdown only when the earlier fetch left it
            // empty; the prior selection is kept if that Id is among them.
            if (data.Masters.Count > 0 && _master.Items.Count <= 1)
            {
                UserOption? keep = master is not null && master.Id > 0
                    ? data.Masters.FirstOrDefault(m => m.Id == master.Id)
                    : null;
                SetItems(_master, new[] { _allMasters }.Concat(data.Masters).ToList(), keep ?? _allMasters);
            }

            // Exchanges seen in rows are upper-cased, and any not already listed are appended in
            // sorted order while the current selection is kept.
            var exchanges = data.Rows.SelectMany(r => r.Exchanges)
                .Select(x => x.ToUpperInvariant()).Where(x => x.Length > 0 && !_exchange.Items.Contains(x))
                .Distinct().OrderBy(x => x).ToList();
            if (exchanges.Count > 0)
            {
                string? keep = _exchange.SelectedItem as string;
                SetItems(_exchange, _exchange.Items.Cast<string>().Concat(exchanges).ToList(), keep);
            }

            Fill(data.Rows);
            SetStatus(data.Rows.Count == 0 ? "No users found." : "");
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // Grid and _shown are cleared together so a later click cannot index stale rows.
            Grid.Rows.Clear();
            _shown = new();
            SetStatus(ErrorText(ex), true);
        }
        finally
        {
            // Controls are left alone once the page is disposed.
            if (!IsDisposed)
            {
                Busy = false;
                ViewButton.Enabled = true;
            }
        }
    }

    /// <summary>The page-view glyph — a page with ruled lines.</summary>
    private Bitmap ViewIcon()
    {
        // One bitmap is built once and reused for every row.
        if (_viewIcon is not null) return _viewIcon;
        int s = S(16);
        var bmp = new Bitmap(s, s);
        using (var g = Graphics.FromImage(bmp))
        using (var page = new SolidBrush(Color.FromArgb(38, 50, 90)))
        using (var line = new SolidBrush(Color.FromArgb(235, 238, 246)))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // For s = 16, the four light bars sit at y = 2.56, 5.76, 8.96 and 12.16, each 1.6
            // tall, on the dark page.
            g.FillRectangle(page, s * 0.12f, s * 0.06f, s * 0.76f, s * 0.88f);
            for (int i = 0; i < 4; i++)
                g.FillRectangle(line, s * 0.22f, s * (0.16f + i * 0.20f), s * 0.56f, s * 0.10f);
        }
        return _viewIcon = bmp;
    }

    private void Fill(IReadOnlyList<CfUser> rows)
    {
        // Copied before rows are added so indexes line up with grid rows.
        _shown = rows.ToList();
        Grid.SuspendLayout();
        Grid.Rows.Clear();
        foreach (CfUser r in rows)
            Grid.Rows.Add(ViewIcon(), r.Username,
                string.IsNullOrEmpty(r.ParentUser) ? "—" : r.ParentUser);
        Grid.ClearSelection();
        Grid.ResumeLayout();
    }

    /// <summary>Shows the detail popup (View icon or username tap).</summary>
    private void ShowDetails(CfUser u)
    {
        // Empty fields show "—". Status gets its first letter upper-cased, so "active" becomes
        // "Active".
        var items = new (string Key, string Val)[]
        {
            ("User", u.Username),
            ("Name", string.IsNullOrWhiteSpace(u.Name) ? "—" : u.Name),
            ("Parent User", string.IsNullOrEmpty(u.ParentUser) ? "—" : u.ParentUser),
            ("CF Margin", "ON  ·  square-off at " + u.MarginPct.ToString("0.##", Draw.In) + "% loss of credit"),
            ("Exchanges", u.Exchanges.Length == 0 ? "—" : string.Join(", ", u.Exchanges)),
            ("Balance", Draw.Money(u.Balance)),
            ("Status", string.IsNullOrEmpty(u.Status) ? "—"
                : char.ToUpper(u.Status[0]) + u.Status[1..]),
        };

        using var f = new Form
        {
            Text = "CF Margin  -  " + u.Username,
            AutoScaleMode = AutoScaleMode.None,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ShowIcon = false,
            BackColor = Color.White,
            ClientSize = new Size(S(420), S(30 + items.Length * 30 + 56)),
            Font = Theme.Ui(9f),
        };

        int y = S(18);
        foreach ((string key, string val) in items)
        {
            f.Controls.Add(new Label
            {
                Text = key, Font = Theme.Ui(9f, FontStyle.Bold),
                Bounds = new Rectangle(S(18), y, S(110), S(24)), TextAlign = ContentAlignment.MiddleLeft,
            });
            f.Controls.Add(new Label
            {
                Text = val, Bounds = new Rectangle(S(132), y, S(272), S(24)),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            });
            // The 30-DIP step matches the height formula above.
            y += S(30);
        }

        var close = new Button
        {
            Text = "Close", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.System,
            Bounds = new Rectangle(S(420) - S(98), y + S(8), S(80), S(28)),
        };
        f.Controls.Add(close);
        f.AcceptButton = close;
        // Enter and Esc both press Close, whose OK result ends ShowDialog.
        f.CancelButton = close;

        // Modal and owned by the containing form; the using disposes the form after it closes.
        f.ShowDialog(FindForm());
    }

    protected override void ClearFilters()
    {
        _master.SelectedIndex = 0;
        _exchange.SelectedIndex = 0;
        // Fire-and-forget; if a load is already running, the Busy check drops this call.
        _ = ViewAsync();
    }
}
