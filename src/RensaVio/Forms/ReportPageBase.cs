using System.Diagnostics;
using System.Net.Http;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// Report pages share a layout: a grid, a sidebar that slides out when you click its
/// "Filter" tab, and the records strip (Records / Excel / PDF) beside the grid. This base
/// owns all of that, so a report is just its filter fields, its columns, and its
/// load/view/export code.
/// </summary>
public abstract class ReportPageBase : Panel
{
    protected readonly ApiClient Api;
    protected readonly bool Preview;
    protected readonly DataGridView Grid = new();
    protected readonly Button ViewButton = new() { Text = "VIEW" };
    protected readonly Button ClearButton = new() { Text = "CLEAR" };
    protected readonly ToolTip Tips = new() { AutoPopDelay = 12000, InitialDelay = 350, ShowAlways = true };

    protected abstract string ReportTitle { get; }
    /// <summary>
    /// Read once when the grid is built. MinDip is scaled for the current DPI.
    /// </summary>
    protected abstract (string Header, float Fill, int MinDip)[] ColumnDefs { get; }

    /// <summary>
    /// StartAsync runs once, on first show; ViewAsync runs on every VIEW click.
    /// </summary>
    protected abstract Task StartAsync();
    protected abstract Task ViewAsync();
    protected abstract void ClearFilters();

    /// <summary>
    /// Only subclasses set and clear this.
    /// </summary>
    protected bool Busy { get; set; }

    /// <summary>Whether the records strip shows the PDF and Excel buttons.</summary>
    protected virtual bool ShowExport => true;

    private readonly Panel _strip = new();
    private readonly Panel _records = new();
    private readonly Label _footer = new();
    private (string Text, double Value)[] _footerParts = Array.Empty<(string Text, double Value)>();
    private string _recordsText = "";

    private static readonly Color PanelGrey = Color.FromArgb(0xDD, 0xDD, 0xDD);
    private static readonly Color StripGrey = Color.FromArgb(0xF0, 0xF1, 0xF3);

    // The orange VIEW and the brown CLEAR buttons.
    private static readonly Color ViewOrange = Color.FromArgb(255, 128, 0);
    private static readonly Color ClearBrown = Color.FromArgb(72, 44, 54);

    // sidebar
    private readonly Panel _filter = new() { BackColor = PanelGrey };
    private readonly Label _status = new() { Text = "Ready", ForeColor = Color.FromArgb(70, 70, 70) };
    private readonly List<(Label Label, Control Field)> _fields = [];
    private bool _started;

    protected static int S(int v) => Dpi.S(v);

    protected ReportPageBase(ApiClient api, Session session)
    {
        Api = api;
        // A session whose token is "preview" puts the page in preview mode, which uses sample data
        // instead of the API.
        Preview = session.Token == "preview";
        Dock = DockStyle.Fill;
    }

    /// <summary>Width of the filter labels, in device-independent pixels.</summary>
    protected virtual int LabelWidthDip => 84;

    /// <summary>Offset of the status line below the VIEW / CLEAR row, in device-independent pixels.</summary>
    protected int StatusGap { get; set; } = 6;

    /// <summary>The filter panel, so a report can draw things that don't fit well as a
    /// label/field pair.</summary>
    protected Panel FilterPanel => _filter;

    /// <summary>Runs at the end of the filter layout, with (topY, fieldX, fieldWidth) — so a
    /// report can place extra controls after the shared VIEW / CLEAR / status rows
    /// without rewriting them.</summary>
    protected Action<int, int, int>? ExtraLayout { get; set; }

    /// <summary>Width of the filter sidebar, in device-independent pixels.</summary>
    protected virtual int FilterWidthDip => 214;

    protected virtual string FilterHeading => "Filter";

    /// <summary>The first export button: PDF unless a report overrides it.</summary>
    protected virtual IconKind PrimaryExportIcon => IconKind.Pdf;
    protected virtual string PrimaryExportTip => "Export to PDF";
    protected virtual void ExportPrimary() => ExportPdf();

    /// <summary>
    /// A subclass calls this from its constructor after AddField, ExtraLayout and StatusGap are
    /// set. Fields added afterwards are never added to the panel or placed.
    /// </summary>
    protected void Build()
    {
        BuildGrid();
        BuildFilter();
        BuildStrip();

        // Added grid-first: the records strip and the slide-out sidebar are both docked Left,
        // so adding them last puts them outermost and the grid fills whatever is left.
        Controls.Add(Grid);
        // The footer docks at the bottom and stays hidden until SetFooter or SetFooterParts.
        _footer.Dock = DockStyle.Bottom;
        _footer.Height = S(26);
        _footer.Font = Theme.Ui(9f, FontStyle.Bold);
        _footer.TextAlign = ContentAlignment.MiddleRight;
        // 150 DIP matches SetFooter's default right padding.
        _footer.Padding = new Padding(0, 0, S(150), 0);
        _footer.BackColor = Color.White;
        _footer.Visible = false;
        _footer.Paint += PaintFooterParts;
        Controls.Add(_footer);
        Controls.Add(_filter);
        Controls.Add(_strip);

        // Start the report once, the first time the page is shown.
        VisibleChanged += async (_, _) =>
        {
            // _started is set before the await, so showing the page again while it starts does not
            // start it twice.
            if (Visible && !_started) { _started = true; await StartAsync(); }
        };
    }

    private void BuildGrid()
    {
        typeof(DataGridView).GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.SetValue(Grid, true);

        Grid.Dock = DockStyle.Fill;
        Grid.ReadOnly = true;
        Grid.AllowUserToAddRows = false;
        Grid.AllowUserToDeleteRows = false;
        Grid.AllowUserToResizeRows = false;
        Grid.RowHeadersVisible = false;
        Grid.MultiSelect = false;
        Grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        Grid.BorderStyle = BorderStyle.None;
        Grid.BackgroundColor = Color.White;
        Grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        Grid.GridColor = Color.FromArgb(238, 240, 243);
        Grid.EnableHeadersVisualStyles = false;
        Grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        Grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        Grid.ColumnHeadersHeight = S(32);
        Grid.RowTemplate.Height = S(28);
        Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        Grid.Font = Theme.Ui(9f);

        var header = Grid.ColumnHeadersDefaultCellStyle;
        header.BackColor = Color.FromArgb(248, 249, 252);
        header.ForeColor = Color.FromArgb(90, 98, 112);
        header.Font = Theme.Ui(8.25f, FontStyle.Bold);
        header.SelectionBackColor = header.BackColor;
        header.SelectionForeColor = header.ForeColor;
        header.Alignment = DataGridViewContentAlignment.MiddleLeft;
        header.WrapMode = DataGridViewTriState.False;
        header.Padding = new Padding(S(4), 0, S(4), 0);

        var cells = Grid.DefaultCellStyle;
        cells.BackColor = Color.White;
        cells.ForeColor = Theme.TextDark;
        // Selected rows get a pale red background in both plain and alternating rows.
        cells.SelectionBackColor = Color.FromArgb(255, 236, 236);
        cells.SelectionForeColor = Theme.TextDark;
        cells.Padding = new Padding(S(6), 0, S(6), 0);
        Grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 253);
        Grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = cells.SelectionBackColor;
        Grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = cells.SelectionForeColor;

        foreach (var (headerText, fill, minDip) in ColumnDefs)
        {
            Grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = headerText,
                FillWeight = fill,
                MinimumWidth = S(minDip),
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
        }
    }

    private void BuildFilter()
    {
        _filter.Width = S(FilterWidthDip);
        _filter.Dock = DockStyle.Left;

        // Every label goes up here at build time; only their positions change later.
        var title = new Label
        {
            Text = FilterHeading,
            Font = Theme.Ui(8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.FromArgb(232, 232, 232),
        };
        var close = new Label
        {
            Text = "X",
            Font = Theme.Ui(8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.FromArgb(232, 232, 232),
            Cursor = Cursors.Hand,
        };
        close.Click += (_, _) => _filter.Visible = false;
        Tips.SetToolTip(close, "Hide filter");

        // Both buttons are filled and flat: VIEW orange, CLEAR brown.
        StyleButton(ViewButton, ViewOrange);
        StyleButton(ClearButton, ClearBrown);
        ViewButton.Click += async (_, _) => await ViewAsync();
        ClearButton.Click += (_, _) => ClearFilters();

        _status.Font = Theme.Ui(8.5f, FontStyle.Regular);
        _filter.Controls.AddRange([title, close, ViewButton, ClearButton, _status]);

        // Only fields registered before Build reach the panel.
        foreach (var (label, field) in _fields)
        {
            _filter.Controls.Add(label);
            _filter.Controls.Add(field);
        }

        _filter.Resize += (_, _) => LayoutFilter(title, close);
        LayoutFilter(title, close);
    }

    private static void StyleButton(Button b, Color color)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        // Hover is 15% lighter and press is 10% darker than the fill.
        b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(color, 0.15f);
        b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(color, 0.10f);
        b.BackColor = color;
        b.ForeColor = Color.White;
        b.Font = Theme.Ui(8.5f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    private void BuildStrip()
    {
        _strip.Width = S(28);
        _strip.Dock = DockStyle.Left;

        // A plain Label can't be rotated, so the "Filter" tab is a small owner-drawn surface
        // that paints its own text turned 90 degrees.
        var tab = new Panel { Cursor = Cursors.Hand, BackColor = Color.Transparent };
        tab.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var font = Theme.Ui(8.5f, FontStyle.Bold);
            using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.TranslateTransform(tab.Width / 2f, tab.Height / 2f);
            g.RotateTransform(90f);
            g.DrawString("Filter", font, Brushes.Black, 0, 0, fmt);
        };
        tab.Click += (_, _) => _filter.Visible = !_filter.Visible;
        Tips.SetToolTip(tab, "Show / hide filter");

        // Both icons are always created and laid out, but only added when ShowExport is true.
        var pdf = IconButton(PrimaryExportIcon, PrimaryExportTip, ExportPrimary);
        var excel = IconButton(IconKind.Excel, "Export to Excel", ExportExcel);

        _strip.Controls.Add(tab);
        if (ShowExport) _strip.Controls.AddRange([pdf, excel]);

        _records.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var font = Theme.Ui(8.5f, FontStyle.Bold);
            using var fmt = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };

            // Same trick as the Filter tab: the label is drawn sideways and stays readable.
            g.TranslateTransform(_records.Width / 2f, _records.Height / 2f);
            g.RotateTransform(90f);
            using var ink = new SolidBrush(Color.FromArgb(60, 66, 76));
            g.DrawString(_recordsText, font, ink, 0, 0, fmt);
        };
        // Stays hidden until SetRecords is first called.
        _records.Visible = false;
        _strip.Controls.Add(_records);

        LayoutStrip(tab, pdf, excel);
        _strip.Resize += (_, _) => LayoutStrip(tab, pdf, excel);

        // A one-pixel divider along the strip's right edge.
        _strip.Paint += (_, e) =>
        {
            using var border = new Pen(Color.FromArgb(214, 218, 224));
            // Drawn at Width - 1, the last visible pixel column.
            e.Graphics.DrawLine(border, _strip.Width - 1, 0, _strip.Width - 1, _strip.Height);
        };
    }

    private PictureBox IconButton(IconKind kind, string tip, Action click)
    {
        var pb = new PictureBox
        {
            Image = Icons.Make(kind, S(22)),
            SizeMode = PictureBoxSizeMode.CenterImage,
            Cursor = Cursors.Hand,
            BackColor = Color.Transparent,
        };
        pb.Click += (_, _) => click();
        pb.MouseEnter += (_, _) => pb.BackColor = Color.FromArgb(222, 230, 240);
        pb.MouseLeave += (_, _) => pb.BackColor = Color.Transparent;
        Tips.SetToolTip(pb, tip);
        return pb;
    }

    protected void SetFilterVisible(bool visible) => _filter.Visible = visible;

    protected void AddField(string label, Control field)
    {
        var l = new Label
        {
            Text = label,
            Font = Theme.Ui(8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleRight,
            BackColor = Color.Transparent,
        };
        field.Font = Theme.Ui(9f);
        _fields.Add((l, field));
    }

    protected static ComboBox MakeCombo(bool editable = false)
    {
        var c = new ComboBox
        {
            DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            MaxDropDownItems = 14,
        };
        if (editable)
        {
            c.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            c.AutoCompleteSource = AutoCompleteSource.ListItems;
        }
        return c;
    }

    private void LayoutFilter(Label title, Label close)
    {
        var w = _filter.Width;

        // A filled, pale strip with its heading at the top, and an X at the right that
        // hides the filter.
        const int titleH = 22;
        // titleH is in DIP and scaled where it is used.
        title.SetBounds(0, 0, w, S(titleH));
        close.SetBounds(w - S(26), 0, S(26), S(titleH));

        // At 100% with the 214-DIP sidebar: labelW 84, fieldX 90, innerW 214 - 90 - 8 = 116.
        int left = S(2), labelW = S(LabelWidthDip), fieldX = S(LabelWidthDip + 6), innerW = w - fieldX - S(8);
        int y = S(32);

        foreach (var (label, field) in _fields)
        {
            label.SetBounds(left, y, labelW, S(24));
            field.SetBounds(fieldX, y, innerW, S(24));
            // One field row every 32 DIP; each field is 24 DIP tall.
            y += S(32);
        }

        // VIEW and CLEAR share one row, each half the field width, separated by a gap.
        y += S(6);
        const int gap = 8;
        // At 100%: (116 - 8) / 2 = 54 DIP per button.
        int btnW = (innerW - S(gap)) / 2;
        ViewButton.SetBounds(fieldX, y, btnW, S(26));
        ClearButton.SetBounds(fieldX + btnW + S(gap), y, btnW, S(26));

        // StatusGap is measured from the top of the VIEW/CLEAR row.
        _status.SetBounds(S(8), y + S(StatusGap), w - S(16), S(90));

        // y + 38 is 12 DIP below the 26-DIP button row.
        ExtraLayout?.Invoke(y + S(38), fieldX, innerW);
    }

    private void LayoutStrip(Panel tab, PictureBox pdf, PictureBox excel)
    {
        int w = _strip.Width;

        // The records badge sits near the bottom of the strip, rotated.
        _records.SetBounds(0, _strip.Height - S(130), w, S(120));
        tab.SetBounds(0, S(8), w, S(54));

        // PDF / Excel sit below the Filter tab.
        pdf.SetBounds((w - S(22)) / 2, S(70), S(22), S(22));
        excel.SetBounds((w - S(22)) / 2, S(98), S(22), S(22));
    }

    /// <summary>
    /// The totals under a report's grid: one caption, coloured by the sign of
    /// <paramref name="signed"/>. For a row whose parts need different colours use
    /// <see cref="SetFooterParts"/> instead.
    /// </summary>
    protected void SetFooter(string text, double signed = 0, int rightPadDip = 150)
    {
        // Clearing the parts leaves the label's own Text as the only thing drawn.
        _footerParts = Array.Empty<(string, double)>();
        _footer.Padding = new Padding(0, 0, S(rightPadDip), 0);
        _footer.Text = text;
        _footer.ForeColor = Math.Abs(signed) < 0.005 ? Theme.TextDark
            : signed > 0 ? Theme.Up : Theme.Down;
        _footer.Visible = true;
        _footer.Invalidate();
    }

    /// <summary>
    /// Parts are drawn right to left — the last part sits rightmost — each coloured by the
    /// sign of its value. <paramref name="rightPadDip"/> is how far the row stops short of
    /// the right edge.
    /// </summary>
    protected void SetFooterParts(int rightPadDip, params (string Text, double Value)[] parts)
    {
        // Text is cleared so the label paints nothing under the drawn parts. Null counts as no
        // parts.
        _footerParts = parts ?? Array.Empty<(string, double)>();
        _footer.Text = "";
        _footer.Padding = new Padding(0, 0, S(rightPadDip), 0);
        _footer.Visible = true;
        _footer.Invalidate();
    }

    /// <summary>Owner-drawn so a multi-colour row needs no second label — one text row is
    /// the whole footer — painted right to left (SingleLine/NoPrefix/NoPadding).</summary>
    private void PaintFooterParts(object? sender, PaintEventArgs e)
    {
        if (_footerParts.Length == 0) return;
        var g = e.Graphics;
        const TextFormatFlags fmt = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
                                    | TextFormatFlags.NoPadding;
        int right = _footer.Width - _footer.Padding.Right;
        // Vertically centred, never starting above the top edge.
        int top = Math.Max(0, (_footer.Height - _footer.Font.Height) / 2);

        // Walking from the last part moves the right edge leftwards, so the last part sits
        // rightmost.
        for (int i = _footerParts.Length - 1; i >= 0; i--)
        {
            var (text, value) = _footerParts[i];
            string draw = i == 0 ? text : "      " + text;   // leading gap: Mono does not measure trailing spaces
            var measured = TextRenderer.MeasureText(g, draw, _footer.Font, new Size(int.MaxValue, int.MaxValue), fmt);
            right -= measured.Width;

            // Same half-cent threshold as SetFooter.
            var color = Math.Abs(value) < 0.005 ? Theme.TextDark
                : value > 0 ? Theme.Up : Theme.Down;
            TextRenderer.DrawText(g, draw, _footer.Font, new Point(right, top), color, fmt);
        }
    }

    /// <summary>The records badge: "Records : 3", drawn sideways at the strip's bottom.</summary>
    protected void SetRecords(int count)
    {
        _recordsText = "Records : " + count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _records.Visible = true;
        _records.Invalidate();
    }

    protected void SetStatus(string text, bool error = false)
    {
        _status.ForeColor = error ? Color.FromArgb(170, 30, 30) : Color.FromArgb(70, 70, 70);
        _status.Text = text;
    }

    protected static string ErrorText(Exception ex) => ex is ApiException ? ex.Message : "Cannot reach the server.";

    protected static bool IsNetworkError(Exception ex) =>
        ex is ApiException or HttpRequestException or TaskCanceledException;

    /// <summary>
    /// keep is found with IndexOf (Equals). If it is absent or null the first item is selected, and
    /// -1 when the list is empty.
    /// </summary>
    protected static void SetItems<T>(ComboBox box, IEnumerable<T> items, T? keep = null) where T : class
    {
        box.BeginUpdate();
        box.Items.Clear();
        foreach (var i in items) box.Items.Add(i);
        box.EndUpdate();

        // Select by position, then push the chosen label back into the editable box,
        // which doesn't follow SelectedIndex on its own.
        box.SelectedIndex = -1;
        var keepAt = keep is null ? -1 : box.Items.IndexOf(keep);
        box.SelectedIndex = keepAt >= 0 ? keepAt : (box.Items.Count > 0 ? 0 : -1);
        if (box.SelectedItem is not null) box.Text = box.SelectedItem.ToString();
    }

    protected async Task<List<UserOption>> FetchUsersAsync()
    {
        if (Preview)
        {
            await Task.Delay(100);
            return UserListData.ToOptions(UserListData.Sample());
        }
        using var doc = await Api.GetJsonAsync("api/admin/reports/user-list?scope=all");
        return UserListData.ToOptions(UserListData.Parse(doc.RootElement));
    }

    // ---- export ------------------------------------------------------------

    /// <summary>The path to save to, or null if nothing's loaded or the dialog is cancelled.</summary>
    protected string? Ask(string filter, string ext)
    {
        // Refuses to export when the grid is empty, and no dialog opens.
        if (Grid.Rows.Count == 0)
        {
            SetStatus("Nothing to export. Press View first.", error: true);
            return null;
        }
        using var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = $"{ReportTitle.Replace(' ', '_')}_{DateTime.Now:yyyyMMdd_HHmm}.{ext}",
            OverwritePrompt = true,
        };
        return dialog.ShowDialog(FindForm()) == DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>The Excel export writes the grid as CSV.</summary>
    private void ExportExcel()
    {
        var file = Ask("Excel file (*.csv)|*.csv", "csv");
        if (file is not null) Run(() => GridExport.ToCsv(Grid, file), file);
    }

    private void ExportPdf()
    {
        var file = Ask("PDF file (*.pdf)|*.pdf", "pdf");
        if (file is not null) Run(() => GridExport.ToPdf(Grid, ReportTitle, file), file);
    }

    /// <summary>
    /// Any exception from the export or from opening the file ends up in the status line instead of
    /// propagating.
    /// </summary>
    protected void Run(Action export, string path)
    {
        try
        {
            export();
            SetStatus($"Saved: {Path.GetFileName(path)}");

            // Open what was saved.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetStatus("Export failed: " + ex.Message, error: true);
        }
    }

    /// <summary>Writes a CSV into <paramref name="folder"/> from whatever is in the grid —
    /// a check of the export without a save dialog.</summary>
    public void ExportSelfTest(string folder)
    {
        Directory.CreateDirectory(folder);
        // Spaces become hyphens and the name is lower-cased: "Profit and Loss" writes
        // "profit-and-loss.csv".
        GridExport.ToCsv(Grid, Path.Combine(folder, ReportTitle.Replace(' ', '-').ToLowerInvariant() + ".csv"));
        SelfTestExtras(folder);
    }

    /// <summary>Extra exports a report writes alongside the grid. A no-op by default.</summary>
    protected virtual void SelfTestExtras(string folder) { }
}
