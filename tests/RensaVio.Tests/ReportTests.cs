using System.Diagnostics;
using RensaVio.Forms;
using RensaVio.Services;

namespace RensaVio.Tests;

[Collection("UI")]
public sealed class ReportTests
{
    static void Dump(string name, Control page)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== " + name);
        foreach (var g in Ui.All<DataGridView>(page))
        {
            sb.AppendLine("-- grid visible=" + g.Visible + " cols=" + string.Join("|", g.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText)));
            foreach (var r in Ui.Rows(g)) sb.AppendLine(string.Join("|", r));
        }
        sb.AppendLine("labels: " + string.Join(" ## ", Ui.All<Label>(page).Select(l => l.Text).Where(t => t.Length > 0)));
        File.AppendAllText("/tmp/h8/dump.txt", sb.ToString());
    }

    [Fact]
    public void DumpAll() => Ui.Run(() =>
    {
        using var main = new MainForm(Ui.SignIn("ADMIN", "admin123"));
        main.Show();
        foreach (var (name, open) in new (string, Action)[] {
            ("uwp", main.PreviewUserWisePosition), ("mt", main.PreviewManageTrades), ("ta", main.PreviewTradeAccount),
            ("set", main.PreviewSettlement), ("as", main.PreviewAccountSummary), ("bill", main.PreviewBillGenerate),
            ("opp", main.PreviewOpenPositionPct), ("wa", main.PreviewWeeklyAdmin), ("tm", main.PreviewTradeMargin),
            ("sm", main.PreviewScriptMaster), ("swpl", main.PreviewScriptwisePl), ("uwpl", main.PreviewUserwisePl),
            ("ip", main.PreviewAnalyticsIp), ("tr", main.PreviewTradeReport), ("logs", main.PreviewUserLogs), ("buf", main.PreviewScriptBuffer) })
        {
            open();
            Ui.Pump(1500);
            var content = Ui.All<Control>(main).First(c => c.GetType().Name.EndsWith("Page") && c.Visible && c.Parent!.Visible && !(c is DashboardPage));
            foreach (var b in Ui.All<Button>(content).Where(b => b.Text is "VIEW" or "View" or "Apply" && b.Visible).Take(1)) b.PerformClick();
            Ui.Pump(2500);
            Dump(name + " " + content.GetType().Name, content);
            if (name is "uwp" or "set" or "tm")
                Process.Start("import", $"-window root /tmp/h8/{name}.png")!.WaitForExit();
        }
    });
}
