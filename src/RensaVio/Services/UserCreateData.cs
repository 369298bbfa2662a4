/*
 * Reads two JSON payloads used when creating a user: the manager accounts that can be picked as
 * masters, and the viewing user's own limits. ParseMasters takes "users" either as an array or as
 * an object that wraps a "data" array. It keeps managers that have an id and sorts them by label.
 * ParseViewer derives the largest P/L cap a child may be given, bounded to 0–100.
 */
using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>
/// ToString returns only Label, so anything that formats the record as text shows the label instead
/// of the record's member listing.
/// </summary>
public sealed record MasterOption(long Id, string Label, double PlCap)
{
    public override string ToString() => Label;
}

public sealed record ViewerLimits(double PlCap, double BrkSharing, double Credit);

public static class UserCreateData
{
    public static List<MasterOption> ParseMasters(JsonElement root)
    {
        var list = new List<MasterOption>();
        // A default JsonElement has kind Undefined, so the array check below skips the loop when
        // neither shape is present.
        JsonElement users = default;
        if (root.TryGetProperty("users", out var wrapped))
        {
            if (wrapped.ValueKind == JsonValueKind.Array) users = wrapped;
            else if (wrapped.ValueKind == JsonValueKind.Object &&
                     wrapped.TryGetProperty("data", out var nested) &&
                     nested.ValueKind == JsonValueKind.Array)
                users = nested;
        }
        if (users.ValueKind == JsonValueKind.Array)
            foreach (var u in users.EnumerateArray())
            {
                // The role match is exact and case-sensitive, so "Manager" is skipped.
                if (Str(u, "role") != "manager") continue;
                var label = Str(u, "system_id");
                if (label.Length == 0) label = Str(u, "name");
                // child_pl_cap defaults to 100 when it is absent or not a number, and it is not
                // clamped here, unlike in ParseViewer.
                double cap = u.TryGetProperty("child_pl_cap", out var cp) && cp.ValueKind == JsonValueKind.Number
                    ? cp.GetDouble() : 100;
                // Entries without an id, or with a number that does not fit a 64-bit integer, are
                // dropped.
                if (u.TryGetProperty("id", out var id) && id.TryGetInt64(out var masterId))
                    list.Add(new MasterOption(masterId, label.ToUpperInvariant(), cap));
            }
        list.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    public static ViewerLimits ParseViewer(JsonElement root)
    {
        // With no "user" object the limits are a full cap of 100, no brokerage sharing and no
        // credit.
        if (!root.TryGetProperty("user", out var u) || u.ValueKind != JsonValueKind.Object)
            return new ViewerLimits(100, 0, 0);
        double plSharing = Num(u, "profit_loss_sharing");
        double brk = Num(u, "brk_sharing");
        double credit = Num(u, "coin_balance");
        // Without an explicit child cap, the cap is 100 minus the viewer's own P/L sharing,
        // floored at 0. Sharing 30 gives 70, and sharing 120 gives 0.
        double childCap = u.TryGetProperty("child_pl_cap", out var cp) && cp.ValueKind == JsonValueKind.Number
            ? cp.GetDouble() : Math.Max(0, 100 - plSharing);
        // The cap is clamped to 0–100, so an explicit 150 becomes 100.
        return new ViewerLimits(Math.Clamp(childCap, 0, 100), brk, credit);
    }

    static string Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => ""
        } : "";

    static double Num(JsonElement obj, string name)
    {
        // Unlike the sibling readers, this does not check the element kind. ParseViewer passes it
        // only elements already confirmed to be objects.
        if (!obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String &&
               double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d2) ? d2 : 0;
    }
}
