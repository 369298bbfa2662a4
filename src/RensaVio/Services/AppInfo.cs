namespace RensaVio.Services;

/// <summary>The program's version, as shown on the sign-in window and the status bar.</summary>
public static class AppInfo
{
    public static string VersionLabel => "Version " + typeof(AppInfo).Assembly.GetName().Version;
}
