/*
 * Starts the desktop app either in an offline render mode or in a sign-in loop. When "--render" is
 * followed by a folder, the optional preview-data arguments are stored in static fields, and
 * RenderPreviews builds many MainForm instances on a demo session, puts each into a preview state,
 * and hands it to Save. Save shows the form off-screen, pumps messages for a fixed time, writes a
 * PNG and a line of scaling details, then closes and disposes it. If a login-history file was
 * given, a local HTTP listener serves the saved JSON files, so a second session pointed at it
 * loads reports through its request path. Without the render flag, a loop shows LoginForm and runs
 * MainForm until the user exits without logging out.
 */
using RensaVio.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio;

/// <summary>
/// Entry point.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Visual styles and the text-rendering default must be set before any form is created.
        ApplicationConfiguration.Initialize();

        // Offline design-review mode: render the native forms to PNGs without signing
        // in (login form + the full shell/dashboard). Writes PNGs to the given folder.
        int renderIdx = Array.IndexOf(args, "--render");
        // The render flag only counts when a value follows it, so a trailing "--render" with no
        // folder falls through to the normal sign-in loop.
        if (renderIdx >= 0 && renderIdx + 1 < args.Length)
        {
            // Each preview-data flag is read only in render mode and only when a value follows it;
            // the paths are kept where the listener and the report windows read them later.
            int historyIdx = Array.IndexOf(args, "--history-json");
            if (historyIdx >= 0 && historyIdx + 1 < args.Length)
            {
                LoginHistoryData.PreviewFile = args[historyIdx + 1];
            }
            int cfIdx = Array.IndexOf(args, "--cf-json");
            if (cfIdx >= 0 && cfIdx + 1 < args.Length)
            {
                _cfJsonFile = args[cfIdx + 1];
            }
            int rejIdx = Array.IndexOf(args, "--rejection-json");
            if (rejIdx >= 0 && rejIdx + 1 < args.Length)
            {
                RejectionData.PreviewFile = args[rejIdx + 1];
            }
            // An exception anywhere in rendering is written to error.txt in the output folder
            // instead of being shown, so the run ends without a dialog.
            try
            {
                RenderPreviews(args[renderIdx + 1]);
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(args[renderIdx + 1], "error.txt"), ex.ToString());
            }
            // Render mode never reaches the sign-in loop.
            return;
        }

        // Sign-in loop: sessions that may not use the desktop return to sign-in.
        while (true)
        {
            // A fresh LoginForm is created on each pass and disposed at the end of that pass by
            // the using declaration.
            using var login = new LoginForm();
            // Cancelling, or an OK result without a session, ends the program.
            if (login.ShowDialog() != DialogResult.OK || login.Session == null)
            {
                break;
            }

            // A session that cannot use the desktop skips this block and the loop shows sign-in
            // again.
            if (login.Session.CanUseDesktop)
            {
                var main = new MainForm(login.Session);
                // Application.Run blocks until the main form closes.
                Application.Run(main);
                // Only an explicit logout returns to sign-in; any other close of the main form
                // exits the program.
                if (!main.LoggedOut)
                {
                    break;
                }

                continue;
            }
        }
    }

    /// <summary>
    /// Set from "--cf-json"; the listener serves this file for any request whose raw URL contains
    /// "cf-margin".
    /// </summary>
    private static string? _cfJsonFile;

    /// <summary>Renders the forms offline to PNGs.</summary>
    private static void RenderPreviews(string folder)
    {
        // CreateDirectory does nothing if the folder already exists, so reruns write into the same
        // folder.
        Directory.CreateDirectory(folder);
        Save(new LoginForm(), Path.Combine(folder, "login.png"));
        // One demo session is shared by every demo form below.
        Session demoSession = new()
        {
            ServerName = "Alpha",
            BaseUrl = "https://trading-portal.example",
            Token = "preview",
            Name = "Preview Master",
            Role = "manager"
        };
        // The beforeClose callback runs after main.png is written but before the form closes, so
        // the full dashboard snapshot comes from the same loaded form.
        MainForm main = new(demoSession);
        // whole-dashboard capture
        Save(main, Path.Combine(folder, "main.png"),
            () => main.SaveDashboardSnapshot(Path.Combine(folder, "dashboard-full.png")));

        MainForm viewForm = new(demoSession);
        viewForm.PreviewViewMenu();
        Save(viewForm, Path.Combine(folder, "view.png"));

        MainForm menuForm = new(demoSession);
        menuForm.PreviewUsersMenu();
        Save(menuForm, Path.Combine(folder, "users-menu.png"));

        MainForm reportMenu = new(demoSession);
        reportMenu.PreviewReportMenu();
        // The preview method runs once before Show and again through afterShow after the 2.2 s
        // load wait, and Save then waits a further 800 ms before capturing.
        Save(reportMenu, Path.Combine(folder, "report-menu.png"),
            afterShow: () => reportMenu.PreviewReportMenu());

        MainForm userWise = new(demoSession);
        userWise.PreviewUserWisePosition();
        Save(userWise, Path.Combine(folder, "userwise-position.png"),
            afterShow: () => userWise.PreviewUserWisePosition());

        MainForm manage = new(demoSession);
        manage.PreviewManageTrades();
        Save(manage, Path.Combine(folder, "manage-trades.png"),
            afterShow: () => manage.PreviewManageTrades());

        MainForm account = new(demoSession);
        account.PreviewTradeAccount();
        Save(account, Path.Combine(folder, "trade-account.png"),
            afterShow: () => account.PreviewTradeAccount());

        MainForm settle = new(demoSession);
        settle.PreviewSettlement();
        Save(settle, Path.Combine(folder, "settlement.png"),
            afterShow: () => settle.PreviewSettlement());

        MainForm summary = new(demoSession);
        summary.PreviewAccountSummary();
        Save(summary, Path.Combine(folder, "account-summary.png"),
            afterShow: () => summary.PreviewAccountSummary());

        MainForm bill = new(demoSession);
        bill.PreviewBillGenerate();
        Save(bill, Path.Combine(folder, "bill-generate.png"),
            afterShow: () => bill.PreviewBillGenerate());

        MainForm pct = new(demoSession);
        pct.PreviewOpenPositionPct();
        Save(pct, Path.Combine(folder, "open-position-pct.png"),
            afterShow: () => pct.PreviewOpenPositionPct());

        MainForm weekly = new(demoSession);
        weekly.PreviewWeeklyAdmin();
        Save(weekly, Path.Combine(folder, "weekly-admin.png"),
            afterShow: () => weekly.PreviewWeeklyAdmin());

        MainForm margin = new(demoSession);
        margin.PreviewTradeMargin();
        Save(margin, Path.Combine(folder, "trade-margin.png"),
            afterShow: () => margin.PreviewTradeMargin());

        MainForm scripts = new(demoSession);
        scripts.PreviewScriptMaster();
        Save(scripts, Path.Combine(folder, "script-master.png"),
            afterShow: () => scripts.PreviewScriptMaster());

        MainForm scriptPl = new(demoSession);
        scriptPl.PreviewScriptwisePl();
        Save(scriptPl, Path.Combine(folder, "scriptwise-pl.png"),
            afterShow: () => scriptPl.PreviewScriptwisePl());

        MainForm userPl = new(demoSession);
        userPl.PreviewUserwisePl();
        Save(userPl, Path.Combine(folder, "userwise-pl.png"),
            afterShow: () => userPl.PreviewUserwisePl());

        MainForm analyticsIp = new(demoSession);
        analyticsIp.PreviewAnalyticsIp();
        Save(analyticsIp, Path.Combine(folder, "analytics-ip.png"),
            afterShow: () => analyticsIp.PreviewAnalyticsIp());

        MainForm tradeReport = new(demoSession);
        tradeReport.PreviewTradeReport();
        Save(tradeReport, Path.Combine(folder, "trade-report.png"),
            afterShow: () => tradeReport.PreviewTradeReport());

        MainForm userLogs = new(demoSession);
        userLogs.PreviewUserLogs();
        Save(userLogs, Path.Combine(folder, "user-logs.png"),
            afterShow: () => userLogs.PreviewUserLogs());

        MainForm buffer = new(demoSession);
        buffer.PreviewScriptBuffer();
        Save(buffer, Path.Combine(folder, "script-buffer.png"),
            afterShow: () => buffer.PreviewScriptBuffer());

        MainForm notifyForm = new(demoSession);
        // PreviewNotificationAlert returns a separate form, and that form is what gets captured;
        // Save disposes only the form it receives, so the host MainForm is disposed here.
        Save(notifyForm.PreviewNotificationAlert(),
            Path.Combine(folder, "notification-alert.png"));
        notifyForm.Dispose();

        MainForm settingsForm = new(demoSession);
        settingsForm.PreviewSettingsMenu();
        Save(settingsForm, Path.Combine(folder, "settings-menu.png"),
            afterShow: () => settingsForm.PreviewSettingsMenu());

        MainForm toolsHost = new(demoSession);
        toolsHost.PreviewToolsMenu();
        Save(toolsHost, Path.Combine(folder, "tools-menu.png"),
            afterShow: () => toolsHost.PreviewToolsMenu());

        MainForm user = new(demoSession);
        user.PreviewUserList();
        Save(user, Path.Combine(folder, "user-list.png"));

        MainForm statusForm = new(demoSession);
        statusForm.PreviewStatusWise();
        Save(statusForm, Path.Combine(folder, "statuswise-users.png"));

        MainForm searchForm = new(demoSession);
        Save(searchForm.PreviewSearchUser(), Path.Combine(folder, "search-user.png"));
        searchForm.Dispose();

        (bool master, bool bottom, string file)[] formCases = new[]
        {
            (false, false, "create-client.png"), (false, true, "create-client-bottom.png"),
            (true, false, "create-master.png"), (true, true, "create-master-bottom.png")
        };
        // The four cases cover every combination of the two flags; foreach gives each iteration
        // its own variables, so each afterShow lambda captures that pass's values.
        foreach (var (master, bottom, file) in formCases)
        {
            MainForm cuForm = new(demoSession);
            cuForm.PreviewCreateUser(master, bottom);
            Save(cuForm, Path.Combine(folder, file),
                afterShow: () => cuForm.PreviewCreateUser(master, bottom));
        }

        MainForm historyForm = new(demoSession);
        historyForm.PreviewLoginHistory();
        // The export self-test runs while the form is still open, after its PNG is saved.
        Save(historyForm, Path.Combine(folder, "login-history.png"),
            () => historyForm.ExportReportSelfTest(folder));

        // Real path: a local listener that streams the saved JSON files,
        // so the report windows load through their actual request path.
        string? historyFile = LoginHistoryData.PreviewFile;
        // This real-path section runs only when "--history-json" was given.
        if (historyFile != null)
        {
            using var listener = new System.Net.HttpListener();
            listener.Prefixes.Add("http://localhost:5189/");
            listener.Start();
            // The background task answers one request at a time; GetContext blocks until a request
            // arrives and throws once the listener stops, and the catch turns that into leaving
            // the loop.
            _ = Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        // Routing picks the cf file for URLs containing "cf-margin" when set,
                        // otherwise the rejection file for URLs containing "rejection" when set,
                        // otherwise the history file. For example, a "rejection" request with no
                        // "--rejection-json" receives the login-history JSON.
                        byte[] body = File.ReadAllBytes(_cfJsonFile != null && ctx.Request.RawUrl.Contains("cf-margin")
                            ? _cfJsonFile : RejectionData.PreviewFile != null && ctx.Request.RawUrl.Contains("rejection")
                            ? RejectionData.PreviewFile : historyFile);
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                    catch { break; }
                }
            });
            // This session points its base URL at the listener, so the report windows below fetch
            // their data over HTTP rather than from preview files.
            Session realSession = new()
            {
                ServerName = "Alpha",
                BaseUrl = "http://localhost:5189",
                Token = "real-test",
                Name = "Real path test",
                Role = "super_admin"
            };
            MainForm real = new(realSession);
            real.PreviewLoginHistory();
            Save(real, Path.Combine(folder, "login-history-real.png"),
                () => real.ExportReportSelfTest(Path.Combine(folder, "real")));

            MainForm realRej = new(realSession);
            realRej.PreviewRejectionLog();
            Save(realRej, Path.Combine(folder, "rejection-real.png"),
                () => realRej.ExportReportSelfTest(Path.Combine(folder, "real-rej")));

            // real CF-Margin report
            MainForm realCf = new(realSession);
            realCf.PreviewCfMargin();
            Save(realCf, Path.Combine(folder, "cf-margin-real.png"));
            // Stopping clears IsListening and unblocks GetContext in the task; the using
            // declaration then disposes the listener.
            listener.Stop();
        }

        MainForm rejectionForm = new(demoSession);
        rejectionForm.PreviewRejectionLog();
        Save(rejectionForm, Path.Combine(folder, "rejection-log.png"),
            () => rejectionForm.ExportReportSelfTest(Path.Combine(folder, "rej")));

        MainForm intradayForm = new(demoSession);
        intradayForm.PreviewIntraday();
        Save(intradayForm, Path.Combine(folder, "intraday.png"),
            () => intradayForm.ExportReportSelfTest(Path.Combine(folder, "intra")));

        MainForm plForm = new(demoSession);
        plForm.PreviewProfitLoss();
        Save(plForm, Path.Combine(folder, "profit-loss.png"),
            () => plForm.ExportReportSelfTest(Path.Combine(folder, "pl")));

        MainForm ordersForm = new(demoSession);
        ordersForm.PreviewOrders();
        Save(ordersForm, Path.Combine(folder, "orders.png"));

        MainForm mwForm = new(demoSession);
        mwForm.PreviewMarketWatch();
        Save(mwForm, Path.Combine(folder, "market-watch.png"));

        MainForm ocForm = new(demoSession);
        ocForm.PreviewOptionChain();
        Save(ocForm, Path.Combine(folder, "option-chain.png"));

        MainForm tradesForm = new(demoSession);
        tradesForm.PreviewTrades();
        Save(tradesForm, Path.Combine(folder, "trades.png"));

        MainForm posForm = new(demoSession);
        posForm.PreviewPositions();
        Save(posForm, Path.Combine(folder, "positions.png"));

        MainForm delForm = new(demoSession);
        delForm.PreviewDeletedTrades();
        Save(delForm, Path.Combine(folder, "deleted-trades.png"));

        MainForm cfForm = new(demoSession);
        cfForm.PreviewCfMargin();
        Save(cfForm, Path.Combine(folder, "cf-margin.png"));

        // Search path: live filter on the login history.
        MainForm searched = new(demoSession);
        // The search is applied through afterShow, after the load wait, so the filter runs over
        // rows that have already loaded.
        searched.PreviewLoginHistory();
        Save(searched, Path.Combine(folder, "login-search.png"),
            afterShow: () => searched.PreviewLoginHistorySearch("demo"));
    }

    /// <summary>
    /// Shows the form off-screen, waits for it to load, runs afterShow with its own wait, saves the
    /// text line and the PNG, runs beforeClose, and finally closes and disposes the form.
    /// </summary>
    private static void Save(Form form, string path, Action? beforeClose = null,
        Action? afterShow = null)
    {
        form.StartPosition = FormStartPosition.Manual;
        // A far negative position keeps the window off the visible desktop while it is shown.
        form.Location = new Point(-3000, -3000); // off-screen; never visible to the user
        form.ShowInTaskbar = false;
        form.Show();
        // DoEvents lets timers and asynchronous loads run on this UI thread, and the 15 ms sleep
        // keeps the wait from spinning; each form gets about 2.2 s.
        var until = DateTime.Now.AddMilliseconds(2200); // let data-loading DataGridViews populate
        while (DateTime.Now < until)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(15);
        }
        if (afterShow != null)
        {
            afterShow();
            until = DateTime.Now.AddMilliseconds(800);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(15);
            }
        }
        // The text file is appended to, not overwritten, so reruns add lines next to each PNG.
        File.AppendAllText(Path.ChangeExtension(path, ".txt"),
            $"{form.GetType().Name} dpi={Dpi.S(96)} cur={form.CurrentAutoScaleDimensions} " +
            $"mode={form.AutoScaleMode} size={form.Size} client={form.ClientSize} font={form.Font.Size}pt\r\n");
        using var bmp = new Bitmap(form.Width, form.Height);
        // DrawToBitmap captures the form even though it sits off-screen.
        form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height)); // full bounds: window chrome + content
        bmp.Save(path);
        // beforeClose runs after the PNG is saved and before the form closes.
        beforeClose?.Invoke();
        form.Close();
        form.Dispose();
    }
}
