using RensaVio.Forms;

namespace RensaVio.Tests;

[Collection("UI")]
public sealed class BuildTests
{
    [Fact]
    public void SignInWindowBuildsItsFields() => Ui.Run(() =>
    {
        using var login = new LoginForm();
        login.Show();
        Ui.Pump(100);
        Assert.Equal(new[] { "Alpha", "Demo" }, Ui.All<ComboBox>(login).Single().Items.Cast<object>().Select(o => o.ToString()));
        Assert.Equal(3, Ui.All<TextBox>(login).Count());
        Assert.Contains(Ui.All<Label>(login), l => l.Text.StartsWith("Version "));
        Assert.Equal("Login", Ui.Button(login, "Login").Text);
    });
}
