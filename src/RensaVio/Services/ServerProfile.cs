/*
 * Defines the selectable sign-in servers: Alpha and Demo each take their base URL from one
 * environment variable when it is set, else a fixed default. LoginKey maps the name Demo, in any
 * case, to "demo" and every other name to "alpha".
 */
namespace RensaVio.Services;

/// <summary>A server the desktop can sign in to.</summary>
public sealed class ServerProfile
{
    public static readonly ServerProfile Alpha = new("Alpha", Environment.GetEnvironmentVariable("RENSAVIO_SERVER_URL") ?? "https://trading-portal.example");

    public static readonly ServerProfile Demo = new("Demo", Environment.GetEnvironmentVariable("RENSAVIO_SERVER_URL") ?? "https://trading-portal.example");

    public static IReadOnlyList<ServerProfile> All { get; } = new[] { Alpha, Demo };

    public string Name { get; }

    public string BaseUrl { get; }

    /// <summary>
    /// A variable set to blank keeps the blank URL, because ?? replaces only null, and the profile
    /// is then unavailable.
    /// </summary>
    public bool Available => !string.IsNullOrWhiteSpace(BaseUrl);

    public ServerProfile(string name, string baseUrl)
    {
        Name = name;
        BaseUrl = baseUrl;
    }

    public override string ToString() => Name;

    public string LoginKey => Name.Equals("Demo", StringComparison.OrdinalIgnoreCase)
        ? "demo"
        : "alpha";
}
