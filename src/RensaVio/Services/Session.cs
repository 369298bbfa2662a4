/*
 * Holds the signed-in account's server, token and identity. Every property is init-only, and
 * ServerName, BaseUrl and Token must be set when the object is created. IsClient and
 * IsDesktopStaff normalize a role by trimming, lower-casing, turning hyphens into underscores and
 * dropping spaces, so "Sub-Master" and "Sub Master" both count as staff. RoleLabel matches the raw
 * Role exactly and shows unmatched values unchanged.
 */
namespace RensaVio.Services;

/// <summary>
/// Carries the logged-in account.
/// </summary>
public sealed class Session
{
    public required string ServerName { get; init; }

    public required string BaseUrl { get; init; }

    /// <summary>The session's auth token.</summary>
    public required string Token { get; init; }

    /// <summary>The login payload <c>user_id</c>.</summary>
    public long UserId { get; init; }

    public string Name { get; init; } = "";

    public string SystemId { get; init; } = "";

    public string Role { get; init; } = "";

    /// <summary>Human label for the header / user menu chip.</summary>
    public string RoleLabel => Role switch
    {
        "super_admin" or "superadmin" or "admin" => "Super Admin",
        "manager" or "master" => "Master",
        "sub_master" or "submaster" => "Sub Master",
        "client" or "customer" => "Client",
        _ => Role,
    };

    public bool CanUseDesktop => IsDesktopStaff(Role) || IsClient(Role);

    public static bool IsClient(string? role)
    {
        string r = (role ?? "").Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "");
        return r is "customer" or "client";
    }

    public static bool IsDesktopStaff(string? role)
    {
        string r = (role ?? "").Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "");
        return r is "super_admin" or "superadmin" or "sub_master" or "admin"
            or "manager" or "master" or "submaster";
    }
}
