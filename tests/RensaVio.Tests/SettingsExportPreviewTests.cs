/*
 * Drives three admin features against the running server: Notification Alert settings through
 * Submit and Reset, Login History export to CSV and PDF, and a separate render run of the program.
 * The first two tests run on Ui's shared UI thread through Ui.Run. They sign in through the API,
 * then drive a MainForm by clicking side-menu items and buttons, and read back labels and grids.
 * The third test runs on the test thread. It saves three JSON answers to a temporary folder,
 * starts the program under mono with --render pointing at them, and checks the files that run
 * leaves behind.
 */
using System.Diagnostics;
using RensaVio.Forms;
using RensaVio.Services;

namespace RensaVio.Tests;

/// <summary>Notification Alert, report export and the offline preview.</summary>
[Collection("UI")]
public sealed class SettingsExportPreviewTests
{
    [Fact]
    public void NotificationAlertLoadsSavesAndResets() => Ui.Run(() =>
    {
        var session = Ui.SignIn("ADMIN", "admin123");
        using var main = new MainForm(session);
        main.Show();
        // Single() needs exactly one alert form open, so each earlier instance must be disposed
        // before this runs again; the pump gives the form time to load its values into the radio
        // buttons.
        NotificationAlertForm OpenAlert()
        {
            Ui.Click(Ui.Find<RensaVio.UI.SideMenuItem>(main, i => i.Text == "Settings"));
            Ui.Click(Ui.Find<RensaVio.UI.SideMenuItem>(main, i => i.Text == "Notification Alert"));
            var form = Application.OpenForms.OfType<NotificationAlertForm>().Single();
            Ui.Pump(1500);
            return form;
        }
        // Reads the Checked state of each "On" radio button in control order, one entry per
        // setting.
        List<bool> Ons(Form form) => Ui.All<RadioButton>(form).Where(r => r.Text == "On").Select(r => r.Checked).ToList();

        var alert = OpenAlert();
        // Every setting is inverted, so the submitted state differs from whatever the server held
        // before and a save that did nothing would fail the later comparison.
        var wanted = Ons(alert).Select(on => !on).ToList();
        var ons = Ui.All<RadioButton>(alert).Where(r => r.Text == "On").ToList();
        var offs = Ui.All<RadioButton>(alert).Where(r => r.Text == "Off").ToList();
        // On and Off lists pair up by index, so checking the Off button of pair i clears its On
        // button; only the first four pairs are set.
        for (int i = 0; i < 4; i++) (wanted[i] ? ons[i] : offs[i]).Checked = true;
        Ui.Button(alert, "Submit").PerformClick();
        Assert.True(Ui.Until(() => Ui.All<Label>(alert).Any(l => l.Text == "Notification settings updated.")));
        alert.Close();
        alert.Dispose();

        // A fresh form must show the submitted values, so they came back from the server and not
        // from the disposed form.
        alert = OpenAlert();
        Assert.Equal(wanted, Ons(alert));
        // Reset clears every On in the form, yet the reopened form still shows the submitted
        // values, so Reset does not save.
        Ui.Button(alert, "Reset").PerformClick();
        Assert.All(Ons(alert), Assert.False);
        alert.Dispose();
        alert = OpenAlert();
        Assert.Equal(wanted, Ons(alert));
    });

    [Fact]
    public void ExcelIconWritesTheGridAsCsvAndPdfIconReportsTheMissingPrinter() => Ui.Run(() =>
    {
        using var main = new MainForm(Ui.SignIn("ADMIN", "admin123"));
        main.Show();
        main.PreviewLoginHistory();
        // The Login History page opened here is then searched for its grid and export icons.
        var page = Ui.Find<LoginHistoryPage>(main);
        var grid = Ui.Find<DataGridView>(page);
        // Joins every label's text with "|", so the leading "|" in later assertions pins a message
        // to the start of a label.
        string Status() => string.Join("|", Ui.All<Label>(page).Select(l => l.Text));
        var icons = Ui.All<PictureBox>(page).ToList();
        // With no rows the export icon refuses and asks for View first.
        grid.Rows.Clear();
        Ui.Click(icons[1]);
        Assert.Contains("|Nothing to export. Press View first.", Status());

        Ui.Button(page, "VIEW").PerformClick();
        Assert.True(Ui.Until(() => grid.Rows.Count > 0));
        var csv = Path.Combine(Path.GetTempPath(), $"rensavio-export-{Guid.NewGuid():N}.csv");
        // A timer answers the Save dialog with a GUID-named temporary path, so parallel or
        // repeated runs never share a file.
        Ui.NextDialog(() => Ui.Click(icons[1]), d => Ui.SaveAs(d, csv));
        // Mono's shell-execute hands no existing file to xdg-open, so the open step after the save may fail here.
        Assert.Matches(@"\|(Saved: |Export failed: Access denied)", Status());
        var lines = File.ReadAllLines(csv);
        Assert.Equal("Username,User Type,Login Type,Login Time,Logout Time,LastAppAccessTime,IP Address,Device ID", lines[0]);
        // One header line plus one line per grid row; for example, 12 rows give 13 lines.
        Assert.Equal(grid.Rows.Count + 1, lines.Length);

        Ui.NextDialog(() => Ui.Click(icons[0]), d => Ui.SaveAs(d, Path.ChangeExtension(csv, ".pdf")));
        // Only the failure prefix is checked, because this host reports the missing printer for
        // the PDF icon.
        Assert.Contains("|Export failed: ", Status());
    });

    [Fact]
    public void OfflinePreviewWritesEveryFileAndLoadsTheRealCaptures()
    {
        // A new folder per run keeps captures from earlier runs from satisfying the checks below.
        var dir = Path.Combine(Path.GetTempPath(), "rensavio-render-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        using var api = new ApiClient(Ui.Server) { Token = Ui.SignIn("ADMIN", "admin123").Token };
        string Save(string name, string path)
        {
            // Task.Run keeps the async call off any synchronization context before blocking on
            // Result; the raw JSON of the root element is written unchanged.
            using var doc = Task.Run(() => api.GetJsonAsync(path)).Result;
            File.WriteAllText(Path.Combine(dir, name), doc.RootElement.GetRawText());
            return Path.Combine(dir, name);
        }
        // The escaped period, "Last%2030%20Days", is shared by the history and rejection queries.
        var period = Uri.EscapeDataString("Last 30 Days");
        var history = Save("history.json", "api/admin/login-history?period=" + period);
        var cf = Save("cf.json", "api/admin/reports/cf-margin-users");
        var rejection = Save("rejection.json", "api/admin/reports/rejection-logs?period=" + period);

        var exe = typeof(MainForm).Assembly.Location;
        // Runs this program's own assembly under mono; UseShellExecute is false so mono is started
        // directly with the quoted paths as arguments.
        using var process = Process.Start(new ProcessStartInfo("mono",
            $"\"{exe}\" --render \"{dir}\" --history-json \"{history}\" --cf-json \"{cf}\" --rejection-json \"{rejection}\"")
        { UseShellExecute = false })!;
        // Waits up to 600000 ms, which is ten minutes, for every capture to be rendered.
        Assert.True(process.WaitForExit(600_000));

        // An error.txt in the folder marks a failed render.
        Assert.False(File.Exists(Path.Combine(dir, "error.txt")));
        // Each listed capture must exist as a PNG; the name is the assertion message, so a failure
        // names the missing file.
        foreach (var png in new[] { "login", "main", "dashboard-full", "view", "users-menu", "report-menu", "userwise-position",
                     "manage-trades", "trade-account", "settlement", "account-summary", "bill-generate", "open-position-pct",
                     "weekly-admin", "trade-margin", "script-master", "scriptwise-pl", "userwise-pl", "analytics-ip", "trade-report",
                     "user-logs", "script-buffer", "notification-alert", "settings-menu", "tools-menu", "user-list",
                     "statuswise-users", "search-user", "create-client", "create-master-bottom", "login-history",
                     "login-history-real", "rejection-real", "cf-margin-real", "rejection-log", "intraday", "profit-loss",
                     "orders", "market-watch", "option-chain", "trades", "positions", "deleted-trades", "cf-margin", "login-search" })
            Assert.True(File.Exists(Path.Combine(dir, png + ".png")), png);
        // The real subfolder holds users.txt, one username per line, built from the saved JSON.
        Assert.Contains("ADMIN", File.ReadAllLines(Path.Combine(dir, "real", "users.txt")));
        // More than one line means a header plus at least one rejection row.
        Assert.True(File.ReadAllLines(Path.Combine(dir, "real-rej", "rejection-log.csv")).Length > 1);
    }
}
