/*
 * Exports the visible columns and all rows of a DataGridView as a CSV file or as a landscape PDF.
 * The PDF is printed through a Windows PDF printer. Both exports write the header texts first and
 * turn cell values into text with Convert.ToString, using an empty string for null.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Windows.Forms;

namespace RensaVio.Services;

public static class GridExport
{
    public static void ToCsv(DataGridView grid, string path)
    {
        // Hidden columns are skipped, and cells are read by each column's Index, so the CSV
        // follows the Columns collection order rather than the on-screen display order.
        var cols = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", cols.Select(c => Csv(c.HeaderText))));
        foreach (DataGridViewRow row in grid.Rows)
            sb.AppendLine(string.Join(",", cols.Select(c => Csv(Convert.ToString(row.Cells[c.Index].Value) ?? ""))));
        // The written file is this UTF-8 text with the three-byte UTF-8 byte order mark in front.
        byte[] utf8 = Encoding.UTF8.GetBytes(sb.ToString());
        byte[] file = new byte[utf8.Length + 3];
        file[0] = 0xEF; file[1] = 0xBB; file[2] = 0xBF;
        Buffer.BlockCopy(utf8, 0, file, 3, utf8.Length);
        File.WriteAllBytes(path, file);
    }

    /// <summary>
    /// A value is quoted only when it holds a comma, quote or line break, and inner quotes are
    /// doubled, so a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string v) =>
        v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;

    public static void ToPdf(DataGridView grid, string title, string path)
    {
        var cols = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
        var rows = grid.Rows.Cast<DataGridViewRow>().ToList();
        using var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = "Microsoft Print to PDF";
        // IsValid is false when no printer of that name exists, so the export stops before
        // printing anything.
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException("The Windows 'Microsoft Print to PDF' printer is not installed.");
        doc.PrinterSettings.PrintToFile = true;
        doc.PrinterSettings.PrintFileName = path;

        doc.DefaultPageSettings.Landscape = true;
        doc.DocumentName = title;
        using var head = new Font("Segoe UI", 8f, FontStyle.Bold);
        using var body = new Font("Segoe UI", 8f);
        using var big = new Font("Segoe UI", 12f, FontStyle.Bold);
        using var cellFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        // next is the index of the first row not yet drawn and page is the last page number; the
        // PrintPage handler advances both, so they carry over from page to page.
        int next = 0, page = 0;

        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            var area = e.MarginBounds;
            float y = area.Top;
            g.DrawString(title, big, Brushes.Black, area.Left, y);
            g.DrawString($"Printed {DateTime.Now:dd-MMM-yyyy hh:mm tt}   ·   Page {++page}", body, Brushes.Gray, area.Left, y + 26);
            y += 52;

            float totalW = cols.Sum(c => c.Width);
            // Each column gets a share of the printable width in proportion to its grid width:
            // widths 100 and 300 on an 800-wide area give 200 and 600.
            var widths = cols.Select(c => c.Width / totalW * area.Width).ToArray();
            float rowH = body.GetHeight(g) + 8f;

            void DrawRow(string[] cells, Font f, Brush b, Brush? back)
            {
                float x = area.Left;
                if (back != null) g.FillRectangle(back, area.Left, y, area.Width, rowH);
                for (int i = 0; i < cells.Length; i++)
                {
                    // Text is inset 3 units on each side and cut with an ellipsis instead of
                    // wrapping.
                    g.DrawString(cells[i], f, b, new RectangleF(x + 3, y + 4, widths[i] - 6, rowH), cellFormat);
                    x += widths[i];
                }
                using var line = new Pen(Color.FromArgb(220, 224, 230));
                g.DrawLine(line, area.Left, y + rowH, area.Right, y + rowH);
                y += rowH;
            }

            using var headBrush = new SolidBrush(Color.FromArgb(232, 238, 246));
            DrawRow(cols.Select(c => c.HeaderText).ToArray(), head, Brushes.Black, headBrush);
            // The header repeats on every page, and rows are added only while a whole row still
            // fits above the bottom margin.
            while (next < rows.Count && y + rowH < area.Bottom)
            {
                var r = rows[next++];
                DrawRow(cols.Select(c => Convert.ToString(r.Cells[c.Index].Value) ?? "").ToArray(), body, Brushes.Black, null);
            }
            // Requesting another page runs the handler again, and it resumes at next.
            e.HasMorePages = next < rows.Count;
        };

        doc.Print();
    }
}
