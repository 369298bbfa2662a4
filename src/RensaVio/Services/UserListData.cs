/*
 * Maps loosely shaped user-list JSON into UserListRow objects and turns such rows into pick-list
 * options with one entry per id. The array is found under "rows", "users" or "data", searched
 * through nested objects. Each field takes the first of several alternative keys that holds a
 * non-empty or nonzero value. Flags accept JSON true or a nonzero integer, and status is
 * lower-cased with "active" as the default. Timestamps use the same 24-hour format as the other
 * parsers. Sample and Row build fixed preview rows.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>rows/users/data → typed user list rows.</summary>
public sealed class UserListRow
{
    public long Id { get; init; }
    public string Username { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsMaster { get; init; }
    public string Parent { get; init; } = "";
    public double Credit { get; init; }
    public double Balance { get; init; }
    public double PlShare { get; init; }
    /// <summary>
    /// Active compares Status exactly to "active". Parse lower-cases the status, so "ACTIVE" in the
    /// JSON still counts.
    /// </summary>
    public string Status { get; set; } = "active";
    public bool Bet { get; set; }
    public bool CloseOnly { get; set; }
    public bool MarginSquareOff { get; set; }
    public DateTime? Created { get; init; }
    public DateTime? LastLogin { get; init; }

    /// <summary>
    /// Rows whose role is neither "manager" nor "master" are labelled Client.
    /// </summary>
    public string TypeLabel => IsMaster ? "Master" : "Client";
    public bool Active => Status == "active";
}

public static class UserListData
{
    /// <summary>
    /// Rows with a nonpositive id are dropped. The label falls back to Name when Username is empty.
    /// Grouping keeps the first row per id in sorted order, so for a duplicate id the
    /// alphabetically earliest username wins.
    /// </summary>
    public static List<UserOption> ToOptions(IEnumerable<UserListRow> rows) =>
        rows.Where(r => r.Id > 0)
            .OrderBy(r => r.Username, StringComparer.OrdinalIgnoreCase)
            .Select(r => new UserOption(r.Id, r.Username.Length > 0 ? r.Username : r.Name))
            .GroupBy(u => u.Id).Select(g => g.First())
            .ToList();

    public static List<UserListRow> Parse(JsonElement root)
    {
        var rows = new List<UserListRow>();
        // With no array anywhere, the result is an empty list.
        if (!TryArray(root, out var items)) return rows;
        foreach (var u in items.EnumerateArray())
        {
            // The id is 0 when neither user_id nor id is a nonzero integer. Such rows stay here
            // but are dropped by ToOptions.
            rows.Add(new UserListRow
            {
                Id = FirstLong(u, "user_id", "id"),
                Username = FirstStr(u, "username", "system_id", "user").ToUpperInvariant(),
                Name = Str(u, "name"),
                IsMaster = Str(u, "role") is "manager" or "master",
                Parent = FirstStr(u, "parent", "parent_user", "managed_by_name").ToUpperInvariant(),
                Credit = FirstNum(u, "credit", "coin_balance", "coins", "wallet"),
                Balance = FirstNum(u, "balance", "pnl", "realised", "realized_pl"),
                PlShare = FirstNum(u, "pl_share", "profit_loss_sharing", "sharing"),
                Status = Str(u, "status").ToLowerInvariant() is { Length: > 0 } st ? st : "active",
                Bet = Bool(u, "bet_enabled"),
                CloseOnly = Bool(u, "close_only"),
                MarginSquareOff = Bool(u, "margin_square_off"),
                Created = Wall(Str(u, "created_raw")),
                LastLogin = Wall(Str(u, "last_login_raw")),
            });
        }
        return rows;
    }

    public static List<UserListRow> Sample() =>
    [
        Row(2, "DEMOCLIENT", "DemoClient", false, 50000, true, true, true, "2024-05-16 15:05:00", "2024-05-17 11:32:00"),
        Row(3, "DEMOMASTER1", "DemoMaster1", true, 10000, false, false, false, "2024-05-16 15:32:00", "2026-09-18 10:59:00"),
    ];

    /// <summary>
    /// Parent is fixed to a preview value, and Balance and PlShare are 0. A null login gives a null
    /// LastLogin.
    /// </summary>
    internal static UserListRow Row(long id, string user, string name, bool master, double credit, bool bet, bool close, bool margin, string created, string login) =>
        new()
        {
            Id = id, Username = user, Name = name, IsMaster = master, Parent = "PREVIEW MASTER",
            Credit = credit, Balance = 0, PlShare = 0, Status = "active",
            Bet = bet, CloseOnly = close, MarginSquareOff = margin,
            Created = Wall(created), LastLogin = login is null ? null : Wall(login),
        };

    static DateTime? Wall(string s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// The JSON string "1" counts as false, and so do fractional numbers such as 0.5, because they
    /// fail TryGetInt32.
    /// </summary>
    static bool Bool(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) &&
        (v.ValueKind == JsonValueKind.True ||
         (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) && i != 0));

    /// <summary>rows / users / data → array, including one level of nesting.</summary>
    static bool TryArray(JsonElement root, out JsonElement rows)
    {
        // Keys are tried in the order rows, users, data. A key holding an object is searched
        // recursively, so {"data":{"rows":[…]}} yields the inner array. An object with no array
        // lets the search continue to the next key.
        if (root.ValueKind == JsonValueKind.Object)
            foreach (var key in new[] { "rows", "users", "data" })
                if (root.TryGetProperty(key, out var e))
                {
                    if (e.ValueKind == JsonValueKind.Array) { rows = e; return true; }
                    if (e.ValueKind == JsonValueKind.Object && TryArray(e, out rows)) return true;
                }
        rows = default;
        return false;
    }

    /// <summary>
    /// Zero counts as absent, so "user_id": 0 falls through to "id".
    /// </summary>
    static long FirstLong(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            var v = Long(obj, n);
            if (v != 0) return v;
        }
        return 0;
    }

    /// <summary>
    /// Empty strings count as absent, so the next key is tried.
    /// </summary>
    static string FirstStr(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            var v = Str(obj, n);
            if (v.Length > 0) return v;
        }
        return "";
    }

    /// <summary>
    /// Values within 1e-7 of zero count as absent. Credit 0 with coin_balance 500 gives 500.
    /// </summary>
    static double FirstNum(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            var v = Num(obj, n);
            if (Math.Abs(v) > 0.0000001) return v;
        }
        // When every key is near zero, the value under the first key is returned, which is 0 or a
        // tiny remainder such as 5e-8.
        return Num(obj, names[0]);
    }

    /// <summary>
    /// Gives 0 for strings, fractional numbers and numbers outside the 64-bit range.
    /// </summary>
    static long Long(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : 0;

    static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => ""
        } : "";

    /// <summary>
    /// Numeric strings parse in invariant culture, and anything else gives 0.
    /// </summary>
    static double Num(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String &&
               double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d2) ? d2 : 0;
    }
}
