using System.Globalization;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>
/// Writes the weekly M2M bill from <c>api/admin/reports/live-m2m-bill</c> to a PDF, printed like
/// <see cref="GridExport.ToPdf"/>: <c>{"username", "name", "period", "rows": [{"symbol", "exchange",
/// "buy_qty", "buy_avg", "sell_qty", "sell_avg", "net_qty", "ltp", "m2m", "brokerage"}],
/// "total_m2m", "total_brokerage", "net"}</c>.
/// </summary>
public static class BillStatement
{
    private static readonly string[] Columns =
        ["symbol", "exchange", "buy_qty", "buy_avg", "sell_qty", "sell_avg", "net_qty", "ltp", "m2m", "brokerage"];

    /// <summary>Prints the statement to <paramref name="path"/>; throws when it can't.</summary>
    public static void Write(string json, string path)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        using var grid = new DataGridView();
        foreach (var name in Columns)
            grid.Columns.Add(name, CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.Replace('_', ' ')));
        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (var r in rows.EnumerateArray())
                grid.Rows.Add(Columns.Select(c => (object)Cell(r, c)).ToArray());
        grid.Rows.Add("TOTAL", "", "", "", "", "", "", "", Cell(root, "total_m2m"), Cell(root, "total_brokerage"));
        grid.Rows.Add("NET", "", "", "", "", "", "", "", Cell(root, "net"), "");

        GridExport.ToPdf(grid, $"M2M Bill  {Cell(root, "username")} {Cell(root, "name")}  {Cell(root, "period")}", path);
    }

    private static string Cell(JsonElement obj, string name) =>
        !obj.TryGetProperty(name, out var v) ? ""
        : v.ValueKind == JsonValueKind.Number ? v.GetDouble().ToString("N2", CultureInfo.InvariantCulture)
        : v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
