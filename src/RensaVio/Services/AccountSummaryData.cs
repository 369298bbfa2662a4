/*
 * Turns the account-summary JSON into ledger rows, the user picker list and the opening balance.
 * Parse walks the "rows" and "users" arrays through the tolerant helpers Array, Str and Num. These
 * return an empty sequence, an empty string or 0 instead of throwing when a member is missing or
 * of an unexpected kind.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>One ledger posting of the Account Summary.</summary>
public sealed record LedgerRow
{
    public DateTime? When { get; init; }
    public string Username { get; init; } = "";
    public string UserType { get; init; } = "";
    public string Type { get; init; } = "";

    /// <summary>Lower case: brokerage, profit, loss or other.</summary>
    public string Category { get; init; } = "";
    public double Debit { get; init; }
    public double Credit { get; init; }
    public double Closing { get; init; }
}

/// <summary>
/// Reads <c>api/admin/reports/account-summary?period=yyyy-MM-dd To yyyy-MM-dd[&amp;user_id=N]</c>:
/// <c>{"rows": [{"created_at": "yyyy-MM-dd HH:mm:ss", "username", "user_type", "type", "category",
/// "debit", "credit", "closing"}], "users": [{"id", "username"}], "opening": n}</c>.
/// </summary>
public static class AccountSummaryData
{
    public static (List<LedgerRow> Rows, List<UserOption> Users, double Opening) Parse(JsonElement root)
    {
        var rows = new List<LedgerRow>();
        foreach (var r in Array(root, "rows"))
        {
            // Usernames are upper-cased and categories lower-cased here, so later comparisons need
            // not care about case.
            rows.Add(new LedgerRow
            {
                When = DateTime.TryParseExact(Str(r, "created_at"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var when) ? when : null,
                Username = Str(r, "username").ToUpperInvariant(),
                UserType = Str(r, "user_type"),
                Type = Str(r, "type"),
                Category = Str(r, "category").ToLowerInvariant(),
                Debit = Num(r, "debit"),
                Credit = Num(r, "credit"),
                Closing = Num(r, "closing"),
            });
        }
        // A user whose id is missing, not an integer, zero or negative gets 0 and is dropped by
        // the Where.
        var users = Array(root, "users")
            .Select(u => new UserOption(u.TryGetProperty("id", out var id) && id.TryGetInt64(out var n) ? n : 0,
                Str(u, "username").ToUpperInvariant()))
            .Where(u => u.Id > 0)
            .ToList();
        return (rows, users, Num(root, "opening"));
    }

    private static IEnumerable<JsonElement> Array(JsonElement root, string name) =>
        root.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : [];

    /// <summary>
    /// A JSON number comes back as its own text, e.g. 42 gives "42"; null, booleans, objects and
    /// arrays give "".
    /// </summary>
    private static string Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => "",
        } : "";

    /// <summary>
    /// Accepts a JSON number or a numeric string read in invariant culture, e.g. "12.5" gives 12.5;
    /// a missing member or text like "abc" gives 0.
    /// </summary>
    private static double Num(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String
               && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 0;
    }
}
