using System.Runtime.InteropServices;
using RensaVio.UI;

namespace RensaVio.Forms;

public sealed class AboutForm : Form
{
    public AboutForm()
    {
        Text = "About";
        Font = Theme.Ui(9.5f, FontStyle.Regular);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 250);
        BackColor = Theme.Surface;

        var about = new Label
        {
            Text = "Operating system\r\n" + RuntimeInformation.OSDescription,
            AutoSize = false,
            Location = new Point(18, 14),
            Size = new Size(424, 44),
        };
        var list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Location = new Point(18, 68),
            Size = new Size(424, 110),
            BackColor = Color.White,
        };
        // Column widths go through Dpi.S, while control locations and sizes are literal pixel
        // values.
        list.Columns.Add("Component", Dpi.S(190));
        list.Columns.Add("Version", Dpi.S(110));
        list.Columns.Add("Copyright", Dpi.S(120));
        list.Items.Add(new ListViewItem(new[] { "RensaVio", "1.0.0.5", "© " + DateTime.Now.Year }));
        list.Items.Add(new ListViewItem(new[] { ".NET", Environment.Version.ToString(), "Microsoft" }));
        list.Items.Add(new ListViewItem(new[] { "Windows Forms", Environment.Version.ToString(), "Microsoft" }));
        var ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(362, 198),
            Size = new Size(80, 32),
        };
        Controls.AddRange(new Control[] { about, list, ok });
        // One button serves as both accept and cancel, so Enter and Esc both close the dialog with
        // DialogResult.OK.
        AcceptButton = ok;
        CancelButton = ok;
        // Runs last, after AddRange, so every control is already in Controls when it is called.
        Dpi.Apply(this);
    }
}
