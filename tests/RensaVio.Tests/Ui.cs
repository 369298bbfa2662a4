using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using RensaVio.Forms;
using RensaVio.Services;

namespace RensaVio.Tests;

/// <summary>UI tests share one collection, run one at a time on one UI thread.</summary>
[CollectionDefinition("UI", DisableParallelization = true)]
public sealed class UiCollection { }

/// <summary>Runs test bodies on a single STA thread with a WinForms synchronization context, the way the program runs.</summary>
public static class Ui
{
    /// <summary>
    /// Queue of test bodies for the single UI thread.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();

    static Ui()
    {
        // A background thread, so a blocked consumer never holds the test process open.
        var thread = new Thread(() =>
        {
            // Set on this thread so awaits inside forms resume on it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in Work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        // The apartment must be set before Start; WinForms dialogs need STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>The stand-in server's address, as the README's test command sets it.</summary>
    public static string Server => Environment.GetEnvironmentVariable("RENSAVIO_SERVER_URL") ?? "http://127.0.0.1:5080";

    /// <summary>Runs <paramref name="body"/> on the UI thread and rethrows what it throws; open forms are closed after.</summary>
    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ex; }
            finally
            {
                // Runs even when the body throws, so the next test's OpenForms lookups see only
                // its own forms. ToList copies first because disposing changes the collection.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                done.Set();
            }
        });
        // Blocks the calling test thread with no timeout until the body finishes.
        done.Wait();
        // Rethrows with the original stack trace kept.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Pumps the message loop until <paramref name="condition"/> holds; false on timeout.</summary>
    public static bool Until(Func<bool> condition, int ms = 20000)
    {
        // Messages are pumped before each check so posted continuations run. The condition is
        // checked once more after the deadline.
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            if (condition()) return true;
            Thread.Sleep(15);
        }
        return condition();
    }

    /// <summary>Pumps the message loop for a while.</summary>
    public static void Pump(int ms) => Until(() => false, ms);

    /// <summary>Signs in through the program's ApiClient (off the UI thread, as the login form's await does).</summary>
    public static Session SignIn(string user, string password) =>
        Task.Run(() => new ApiClient(Server).LoginAsync(user, password, ServerProfile.Alpha)).Result;

    /// <summary>Signs in and shows the main window.</summary>
    public static MainForm OpenMain(string user, string password)
    {
        var main = new MainForm(SignIn(user, password));
        main.Show();
        Pump(200);
        return main;
    }

    /// <summary>Opens a modal window with <paramref name="open"/> and hands it to <paramref name="answer"/>
    /// (else closes it); returns its caption and control texts. Modal windows block, so a timer answers.</summary>
    public static List<string> NextDialog(Action open, Action<Form>? answer = null)
    {
        var seen = new List<string>();
        Exception? error = null;
        var before = Application.OpenForms.Cast<Form>().ToList();
        // A WinForms timer ticks on the UI thread even inside the dialog's own modal loop. Only a
        // visible form absent from the snapshot counts.
        using var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
            if (dialog == null) return;
            // Stopped at the first match, so the answer runs once.
            timer.Stop();
            seen.Add(dialog.Text);
            seen.AddRange(All<Control>(dialog).Select(c => c.Text));
            try { (answer ?? (d => d.Close()))(dialog); }
            catch (Exception ex) { error = ex; dialog.Close(); }
        };
        timer.Start();
        open();
        // If no dialog appears, open returns and an empty list comes back.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        return seen;
    }

    /// <summary>Answers a Save dialog with <paramref name="path"/>.</summary>
    public static void SaveAs(Form dialog, string path)
    {
        // The file name is taken from the first editable (DropDown) combo box.
        All<ComboBox>(dialog).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Button(dialog, "Save").PerformClick();
    }

    /// <summary>All controls of type T under <paramref name="root"/>, depth first.</summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var inner in All<T>(c)) yield return inner;
        }
    }

    /// <summary>The first control of type T under <paramref name="root"/> that matches.</summary>
    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All<T>(root).First(c => match == null || match(c));

    /// <summary>The button with this text.</summary>
    public static Button Button(Control root, string text) => Find<Button>(root, b => b.Text == text);

    /// <summary>Raises a control's Click as a mouse click does.</summary>
    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [EventArgs.Empty]);

    /// <summary>The grid's cell texts, row by row.</summary>
    public static List<string[]> Rows(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value) ?? "").ToArray()).ToList();
}
