using System.Reflection;
using RensaVio.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Tests;

/// <summary>Users: Create User, User List, User Details and its tabs, Search User, StatusWise Users.</summary>
[Collection("UI")]
public sealed class UsersTests
{
    private static T F<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    private static MainForm Open(string user, string password)
    {
        var main = new MainForm(Ui.SignIn(user, password));
        main.Show();
        Ui.Pump(200);
        return main;
    }

    private static T Side<T>(MainForm main, string item) where T : Control
    {
        var users = Ui.Find<SideMenuItem>(main, i => i.Text == "Users");
        if (!Ui.Find<SideMenuItem>(main, i => i.Text == item).Visible) Ui.Click(users);
        Ui.Click(Ui.Find<SideMenuItem>(main, i => i.Text == item));
        Ui.Pump(100);
        return Ui.Find<T>(main);
    }

    private static ApiClient Api(string user, string password) => new(Ui.Server) { Token = Ui.SignIn(user, password).Token };

    /// <summary>Every user the signed-in account sees, as the server answers now.</summary>
    private static List<UserListRow> Users(ApiClient api) =>
        UserListData.Parse(Task.Run(() => api.GetJsonAsync("api/admin/reports/user-list?scope=all")).Result.RootElement);

    private static string Unique(string head) => head + DateTime.Now.ToString("HHmmssfff");

    /// <summary>Answers the next modal window that opens (pressing <paramref name="button"/> or closing it) and returns its texts.</summary>
    private static List<string> AnswerNextDialog(Action open, string? button = null)
    {
        var seen = new List<string>();
        var before = Application.OpenForms.Cast<Form>().ToList();
        using var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f));
            if (dialog == null) return;
            timer.Stop();
            seen.Add(dialog.Text);
            seen.AddRange(Ui.All<Control>(dialog).Select(c => c.Text));
            if (button != null) Ui.All<Button>(dialog).First(b => b.Text.Replace("&", "") == button).PerformClick();
            else dialog.Close();
        };
        timer.Start();
        open();
        return seen;
    }

    private static string SaveCreate(CreateUserPage page)
    {
        var status = F<Label>(page, "_status");
        F<Button>(page, "_save").PerformClick();
        Assert.True(Ui.Until(() => status.Text != "" && status.Text != "Saving…"));
        return status.Text;
    }

    private static void Fill(CreateUserPage page, string name, string login, string password, string retype, string credit)
    {
        F<TextBox>(page, "_name").Text = name;
        F<TextBox>(page, "_username").Text = login;
        F<TextBox>(page, "_password").Text = password;
        F<TextBox>(page, "_retype").Text = retype;
        F<TextBox>(page, "_credit").Text = credit;
    }

    [Fact]
    public void CreateUserSavesClientsAndMastersAndRefusesBadInput() => Ui.Run(() =>
    {
        using var admin = Api("ADMIN", "admin123");
        int before = Users(admin).Count;
        using var main = Open("ADMIN", "admin123");
        var ul = Side<UserListPage>(main, "User List");
        Ui.Pump(1500);
        Console.WriteLine("DBG ul rows=" + Ui.Find<DataGridView>(ul).Rows.Count + " started=" + typeof(ReportPageBase).GetField("_started", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(ul));
        var page = Side<CreateUserPage>(main, "Create User");
        Ui.Pump(1500);
        Console.WriteLine("DBG started=" + F<bool>(page, "_started"));
        var master = F<ComboBox>(page, "_master");
        var createFor = F<CheckBox>(page, "_createFor");
        createFor.Checked = true;
        Assert.True(Ui.Until(() => master.Items.Count > 1));
        Console.WriteLine("DBG items=" + master.Items.Count + " en=" + master.Enabled);
        Assert.True(master.Enabled);
        master.SelectedItem = master.Items.Cast<object>().First(m => m.ToString() == "MASTER1");
        ((DataGridView)F<DataGridView>(page, "_grid")).Rows[0].Cells[0].Value = true;
        F<ToggleSwitch>(page, "_autoSquare").Checked = true;

        string client = Unique("UC");
        Fill(page, "", client, "secret1", "secret1", "1000");
        Assert.Equal("Name and Username are required.", SaveCreate(page));
        Fill(page, "Test Client", client, "abc", "abc", "1000");
        Assert.Equal("Password must be at least 6 characters.", SaveCreate(page));
        Fill(page, "Test Client", client, "secret1", "secret2", "1000");
        Assert.Equal("Password and Retype Password must match.", SaveCreate(page));
        Fill(page, "Test Client", "client1", "secret1", "secret1", "1000");
        Assert.Equal("Username CLIENT1 is already taken.", SaveCreate(page));
        Assert.Equal(before, Users(admin).Count);

        Fill(page, "Test Client", client, "secret1", "secret1", "1000");
        Assert.Equal("User created. Username: " + client, SaveCreate(page));

        string boss = Unique("UM");
        page.PreviewSetType(true);
        Fill(page, "Test Master", boss, "secret1", "secret1", "0");
        F<TextBox>(page, "_plShare").Text = "20";
        F<TextBox>(page, "_brkShare").Text = "10";
        Assert.Equal("User created. Username: " + boss, SaveCreate(page));

        var list = Side<UserListPage>(main, "User List");
        var grid = Ui.Find<DataGridView>(list);
        F<ComboBox>(list, "_scope").SelectedIndex = 1;
        Ui.Button(list, "Search").PerformClick();
        Assert.True(Ui.Until(() => Ui.Rows(grid).Any(r => r[2] == boss)));
        var rows = Ui.Rows(grid);
        var c = rows.Single(r => r[2] == client);
        Assert.Equal(new[] { "Test Client", "Client", "MASTER1", "1000", "Off" }, new[] { c[3], c[4], c[5], c[6], c[10] });
        Assert.Equal("On", c[11]);
        var m = rows.Single(r => r[2] == boss);
        Assert.Equal(new[] { "Master", "ADMIN", "0", "20.00%" }, new[] { m[4], m[5], m[6], m[8] });
    });

    [Fact]
    public void MasterCreatingAClientSpendsItsOwnCredit() => Ui.Run(() =>
    {
        using var api = Api("MASTER1", "master123");
        double credit() => Users(api).Count == 0 ? 0 : UserCreateData.ParseViewer(Task.Run(() => api.GetJsonAsync("api/user/2")).Result.RootElement).Credit;
        double start = credit();
        using var main = Open("MASTER1", "master123");
        var page = Side<CreateUserPage>(main, "Create User");
        Assert.False(F<CheckBox>(page, "_createFor").Enabled);
        Assert.Equal("MASTER1", F<ComboBox>(page, "_master").Text);
        ((DataGridView)F<DataGridView>(page, "_grid")).Rows[0].Cells[0].Value = true;
        string client = Unique("UK");
        Fill(page, "Kid", client, "secret1", "secret1", "500");
        Ui.Pump(500);
        Console.WriteLine("DBG viewer=" + page.GetType().GetField("_viewer", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page) + " started=" + F<bool>(page, "_started") + " status=" + F<Label>(page, "_status").Text + " vis=" + page.Visible);
        Assert.Equal("User created. Username: " + client, SaveCreate(page));
        Assert.Equal(start - 500, credit());
        var row = Users(api).Single(u => u.Username == client);
        Assert.Equal(("MASTER1", 500.0), (row.Parent, row.Credit));
    });
}
