using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>One row of Login History — mirrors the web's logintime.php table.</summary>
public sealed record LoginRow(
    string Username,
    string UserType,
    string LoginType,
    DateTime? LoginTime,
    string LogoutTime,
    string LastAppAccess,
    string IpAddress,
    string DeviceId,
    bool Success,
    long UserId = 0);

/// <summary>
/// Parsed Login History dataset. Built from the web's getLoginHistory response when
/// available; otherwise an in-memory sample (shared by mock mode and the preview
/// harness) that mirrors the web's representative rows.
/// </summary>
public sealed class LoginHistoryData
{
    public List<LoginRow> Rows { get; } = [];
    public List<UserOption> Users { get; } = [];

    /// <summary>
    /// Resolved once for the type. When the system has no "India Standard Time" id, a fixed +5:30
    /// zone without daylight rules is used instead.
    /// </summary>
    private static readonly TimeZoneInfo Ist = FindIst();

    /// <summary>Parse the JSON returned by mobile_api.php?action=getLoginHistory.</summary>
    public static LoginHistoryData Parse(JsonElement root)
    {
        var d = new LoginHistoryData();

        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (var r in rows.EnumerateArray())
            {
                // An empty status counts as a successful login further down. Only an explicit
                // value other than "success" marks a failure.
                var status = Str(r, "status");

                // created_at_raw arrives as a timezone-less UTC string — mark it
                // Utc before converting to IST, or ToLocalTime would use the
                // machine offset instead.
                DateTime? loginTime = DateTime.TryParse(
                    Str(r, "created_at_raw"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var created)
                    ? TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.SpecifyKind(created, DateTimeKind.Utc), Ist) : null;

                var ua = Str(r, "user_agent");
                var loginType = LoginType(ua);
                // Trailing pipes are stripped so that a device_id ending in a bare "|" does not
                // show the separator.
                var device = Str(r, "device_id").Trim().TrimEnd('|', ' ');

                // Android folds the phone's own native ID into the user-agent as
                // "RensaVio/1.0|<id>", so the raw values overwhelmingly
                // differ per login and no Desktop row ever repeats. The suffix is
                // the real identity — always surface it (it applies to Android and
                // iOS rows). When there is no suffix and both columns hold the
                // same value, the row is shown as a desktop login.
                if (ua.Contains('|'))
                {
                    // Everything after the first '|' is taken, so "RensaVio/1.0|abc" yields "abc".
                    // An empty suffix keeps the trimmed device_id.
                    var fromUa = ua[(ua.IndexOf('|') + 1)..].Trim();
                    if (fromUa.Length > 0) device = fromUa;
                }
                else if (string.Equals(Str(r, "device_id"), Str(r, "user_agent"),
                             StringComparison.OrdinalIgnoreCase))
                    device = "Desktop";

                d.Rows.Add(new LoginRow(
                    Str(r, "username"),
                    TypeLabel(Str(r, "role_badge"), Str(r, "role")),
                    loginType,
                    loginTime,
                    IstText(Str(r, "logged_out_raw")),
                    IstText(Str(r, "last_access_raw")),
                    Dash(Str(r, "ip_address")),
                    Dash(device),
                    status.Length == 0 || status.Equals("success", StringComparison.OrdinalIgnoreCase),
                    r.TryGetProperty("user_id", out var uid) && uid.TryGetInt64(out var lid) ? lid : 0));
            }

        if (root.TryGetProperty("users", out var users) && users.ValueKind == JsonValueKind.Array)
        {
            var raw = new List<(long Id, string Name, string Label)>();
            foreach (var u in users.EnumerateArray())
            {
                // Users without an integer id are skipped and never appear in the dropdown.
                if (!u.TryGetProperty("id", out var id) || !id.TryGetInt64(out var lid)) continue;
                var label = Str(u, "label").Trim();
                var cut = label.IndexOf(" · ", StringComparison.Ordinal);
                // The name is the label up to the first " · ". For example, "Sample Client A ·
                // 9000000001" gives "Sample Client A". cut > 0 keeps the whole label when it
                // starts with the separator, and an empty name also falls back to the full label.
                var name = (cut > 0 ? label[..cut] : label).Trim();
                raw.Add((lid, name.Length > 0 ? name : label, label));
            }
            // The dropdown filter matches on name, so two accounts sharing one can
            // only be told apart by their label — qualify just the colliding names.
            var dupes = raw.GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Sorted by name, ignoring case. Only names held by two or more accounts show the full
            // label.
            foreach (var r in raw.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
                d.Users.Add(new UserOption(r.Id, dupes.Contains(r.Name) ? r.Label : r.Name));
        }

        return d;
    }

    /// <summary>
    /// The badge wins when it is one of the three known values. Otherwise the role string is mapped
    /// through the dashboard labels.
    /// </summary>
    private static string TypeLabel(string badge, string role) => badge.ToUpperInvariant() switch
    {
        "ADMIN"  => "Admin",
        "MASTER" => "Master",
        "CLIENT" => "Client",
        _        => DashboardData.RoleLabel(role),
    };

    /// <summary>
    /// Raw values are taken as UTC. Empty or unparsable input shows "—".
    /// </summary>
    private static string IstText(string raw) =>
        DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(d, DateTimeKind.Utc), Ist)
                .ToString("dd/MM/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture)
            : "—";

    private static TimeZoneInfo FindIst()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("India Standard Time"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.CreateCustomTimeZone("IST", TimeSpan.FromHours(5.5), "IST", "IST"); }
    }

    /// <summary>
    /// Login channel from the stored user-agent string. The API writes the fixed
    /// tags "Web Browser" (browser session path) and "RensaVio/…" (desktop
    /// client); a string ending in a bare "|" is a desktop login as well. The app
    /// tag followed by "|" and a native ID is an Android login. Otherwise
    /// Android and iOS clients are recognised by their agent markers, and a
    /// "Mozilla/…" UA is a legacy browser session that predates the "Web Browser"
    /// tag — any other string stays unknown.
    /// </summary>
    public static string LoginType(string ua)
    {
        // Check order matters. The desktop test must run before the Android test, because
        // "RensaVio" alone would otherwise match Android. So "RensaVio/1.0|" gives Desktop, while
        // "RensaVio/1.0|abc" gives Android.
        if (ua.StartsWith("Web Browser", StringComparison.OrdinalIgnoreCase)) return "Web";
        var nativeId = ua.Contains('|') ? ua[(ua.IndexOf('|') + 1)..].Trim() : "";
        if (nativeId.Length == 0 && (ua.Contains("RensaVio", StringComparison.OrdinalIgnoreCase) || ua.Contains('|'))) return "Desktop";
        if (ua.Contains("Android", StringComparison.OrdinalIgnoreCase)
            || ua.Contains("RensaVio", StringComparison.OrdinalIgnoreCase)
            || ua.Contains("okhttp", StringComparison.OrdinalIgnoreCase)) return "Android";
        if (ua.Contains("iPhone", StringComparison.OrdinalIgnoreCase)
            || ua.Contains("iPad", StringComparison.OrdinalIgnoreCase)
            || ua.Contains("CFNetwork", StringComparison.OrdinalIgnoreCase)
            || ua.Contains("Darwin", StringComparison.OrdinalIgnoreCase)) return "iOS";
        // Mozilla is tested last because Android and iOS browser agents also contain it.
        if (ua.Contains("Mozilla", StringComparison.OrdinalIgnoreCase)) return "Web";
        return "—";
    }

    /// <summary>Set by the preview harness to build real-shaped data offline.</summary>
    public static string? PreviewFile { get; set; }

    public static LoginHistoryData Sample()
    {
        if (PreviewFile != null)
        {
            // The file is read synchronously. Read and JSON errors propagate to the caller.
            using var f = JsonDocument.Parse(File.ReadAllText(PreviewFile));
            return Parse(f.RootElement);
        }

        var d = new LoginHistoryData();
        d.Users.Add(new UserOption(1, "Sample Client A · 9000000001"));
        d.Users.Add(new UserOption(2, "Sample Master B · 9000000002"));
        d.Users.Add(new UserOption(3, "Sample Client C · 9000000003"));

        // Sample times are machine local time, whereas Parse yields IST times.
        var now = DateTime.Now;
        (string User, string Type, string LType, string Ip, string Dev, bool OK)[] seed =
        [
            ("Sample Client A", "Client", "Android", "203.0.113.20", "e4b1c0a97f12", true),
            ("Sample Master B", "Master", "Desktop", "203.0.113.7", "Windows Desktop", true),
            ("Sample Client C", "Client", "iOS", "203.0.113.91", "iPhone", true),
            ("Sample Client A", "Client", "Web", "203.0.113.20", "Chrome", true),
            ("Sample Client D", "Client", "Android", "203.0.113.230", "a77c19be0042", false),
            ("Sample Client E", "Client", "Android", "203.0.113.44", "b02f77d1c3a9", true),
            ("Sample Master B", "Master", "Android", "203.0.113.7", "c91d44e8f650", true),
        ];
        for (int i = 0; i < seed.Length; i++)
        {
            var s = seed[i];
            // Logins are spaced with growing gaps of 37·(i+1)·(i+2) minutes. Row 0 is 74 minutes
            // ago and row 6 is 2072 minutes ago, so the rows run newest first.
            d.Rows.Add(new LoginRow(s.User, s.Type, s.LType,
                now.AddMinutes(-37 * (i + 1) * (i + 2)), "—", "—", s.Ip, s.Dev, s.OK));
        }
        return d;
    }

    private static string Dash(string v) => string.IsNullOrWhiteSpace(v) ? "—" : v;

    private static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.ToString(),
                _ => "",
            }
            : "";
}
