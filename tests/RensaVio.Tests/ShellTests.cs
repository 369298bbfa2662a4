/*
 * Tests the sign-in window and the first view of the main window against the server: empty and
 * wrong credentials, an unreachable server, and the authenticator step. Fields finds the login
 * form's three text boxes by position and its error label by its Theme.Down colour. TryLogin fills
 * those boxes, clicks Login and pumps messages until there is an outcome, then returns the error
 * text.
 */
using System.Reflection;
using RensaVio.Forms;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Tests;

/// <summary>Sign-in, the main window, dashboard, status bar, Notification Alert, export and the offline preview.</summary>
[Collection("UI")]
public sealed class ShellTests
{
    private static (TextBox User, TextBox Password, TextBox Code, Button Login, Label Error) Fields(LoginForm form)
    {
        var boxes = Ui.All<TextBox>(form).ToList();
        // The error label is the only one drawn in Theme.Down; First throws if the form has none.
        var error = Ui.All<Label>(form).First(l => l.ForeColor == Theme.Down);
        return (boxes[0], boxes[1], boxes[2], Ui.Button(form, "Login"), error);
    }

    private static string TryLogin(LoginForm form, string user, string password)
    {
        var f = Fields(form);
        f.User.Text = user;
        f.Password.Text = password;
        f.Login.PerformClick();
        // Waits until Login is enabled again and either an error shows or Session is set; the
        // Until result is ignored, so on timeout the current error text is returned as it is.
        Ui.Until(() => f.Login.Enabled && (f.Error.Text.Length > 0 || form.Session != null));
        return f.Error.Text;
    }

    [Fact]
    public void SignInOpensTheMainWindowAndRemembersTheUser() => Ui.Run(() =>
    {
        using (var login = new LoginForm())
        {
            login.Show();
            Assert.Equal("Enter User ID and Password.", TryLogin(login, "", ""));
            Assert.Equal("Invalid User ID or Password.", TryLogin(login, "ADMIN", "wrong"));
            // An empty error text means the sign-in succeeded.
            Assert.Equal("", TryLogin(login, "ADMIN", "admin123"));
            Assert.Equal(DialogResult.OK, login.DialogResult);
            Assert.Equal("super_admin", login.Session!.Role);

            using var main = new MainForm(login.Session);
            main.Show();
            Assert.Contains(Ui.All<Label>(main), l => l.Text == "Super Admin  ·  Super Admin  ·  Alpha");
        }
        // A new login form pre-fills the last signed-in user.
        using var again = new LoginForm();
        Assert.Equal("ADMIN", Fields(again).User.Text);
    });

    [Fact]
    public void SignInWithTheServerDownSaysSo() => Ui.Run(() =>
    {
        // BaseUrl is written through its backing field because the profile exposes no setter here;
        // the finally block restores the shared Demo profile so later tests reach the real server.
        var url = typeof(ServerProfile).GetField("<BaseUrl>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var saved = url.GetValue(ServerProfile.Demo);
        url.SetValue(ServerProfile.Demo, "http://127.0.0.1:9");
        try
        {
            using var login = new LoginForm();
            login.Show();
            // Choosing Demo makes the form use the altered address, which the test expects to be
            // unreachable.
            Ui.All<ComboBox>(login).Single().SelectedItem = ServerProfile.Demo;
            Assert.StartsWith("Could not reach the server.", TryLogin(login, "ADMIN", "admin123"));
        }
        finally { url.SetValue(ServerProfile.Demo, saved); }
    });

    [Fact]
    public void AuthenticatorUserNeedsTheRightCode() => Ui.Run(() =>
    {
        using var login = new LoginForm();
        login.Show();
        var f = Fields(login);
        // The password step succeeds but only reveals the code box and renames the button; no
        // session exists yet.
        TryLogin(login, "TWOFA", "twofa123");
        Assert.True(f.Code.Visible);
        Assert.Equal("Verify code", f.Login.Text);
        Assert.Null(login.Session);

        // The five-digit code is checked right after the click with no pumping, so the form
        // refuses it before sending anything.
        f.Code.Text = "12345";
        f.Login.PerformClick();
        Assert.Equal("Enter the 6-digit Authenticator code.", f.Error.Text);

        // A code ten minutes ahead is twenty 30-second steps away, and the server refuses it.
        f.Code.Text = Totp.Code("JBSWY3DPEHPK3PXP", DateTime.UtcNow.AddMinutes(10));
        f.Login.PerformClick();
        Ui.Until(() => f.Login.Enabled && f.Error.Text != "");
        Assert.Equal("Invalid authenticator code.", f.Error.Text);

        f.Code.Text = Totp.Code("JBSWY3DPEHPK3PXP", DateTime.UtcNow);
        f.Login.PerformClick();
        Assert.True(Ui.Until(() => login.Session != null));
        Assert.Equal("TWOFA", login.Session!.SystemId);
    });
}
