using System.Globalization;
using System.Text.Json;
using RensaVio.Services;

namespace RensaVio.Forms;

/// <summary>The loading half of <see cref="QuantitySettingsPage"/>.</summary>
public sealed partial class QuantitySettingsPage
{
    /// <summary>Lists the exchange's scripts with the user's limits: the assigned group's sheet,
    /// overridden by what the user's own detail settings hold.</summary>
    private async Task LoadAsync()
    {
        // A call made while another load runs is dropped; an exchange change made meanwhile is
        // picked up by the check in finally.
        if (_busy) return;
        var exchange = (_exchange.SelectedItem as string) ?? "NSE";
        if (_preview)
        {
            // Preview uses sample rows and looks the group up with an empty name.
            Fill(Sample(exchange), QtyGroupCatalog.Find(exchange, ""));
            return;
        }

        _busy = true;
        _status.ForeColor = Color.FromArgb(70, 70, 70);
        _status.Text = "Loading…";
        try
        {
            using var doc = await _api.GetJsonAsync("api/user/" + _user.Id.ToString(CultureInfo.InvariantCulture));
            var person = UserOf(doc.RootElement);
            var detail = DetailOf(person);
            _when = TimeText(person);
            var group = QtyGroupCatalog.Find(exchange, QtyLimitMap.AssignedGroup(detail, exchange));

            using var sheetDoc = await _api.GetJsonAsync("api/settings/quantity_group_settings");
            // Entries in the user's own detail settings replace the group sheet's entry for the
            // same symbol, with symbols compared ignoring case.
            var limits = Merge(QtyLimitMap.GroupSheet(QtyLimitMap.SettingValue(sheetDoc.RootElement), exchange, group.Id),
                QtyLimitMap.FromDetail(detail, exchange));

            using var catalogue = await _api.GetJsonAsync("api/market/live?watchlist=0&slim=1&settings_tab=1&include_sgx=1&limit=8000&category="
                + Uri.EscapeDataString(exchange));
            var rows = new List<QtyRow>();
            if (catalogue.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var script in data.EnumerateArray())
                {
                    var symbol = Txt(script, "symbol").ToUpperInvariant();
                    // Symbols are upper-cased to match the saved maps. Blank symbols are skipped,
                    // and for a repeated symbol only the first entry is kept.
                    if (symbol.Length == 0 || rows.Any(r => r.Symbol == symbol)) continue;
                    var lot = Num(script, "lot_size");
                    // Scripts without a saved limit pass null.
                    var limit = QtyLimitMap.Ticket(exchange, lot, group, limits.TryGetValue(symbol, out var saved) ? saved : null);
                    rows.Add(new QtyRow(symbol, lot, limit.Max, limit.Breakup));
                }
            }
            // If the exchange changed during the awaits these rows are for the wrong exchange.
            // They are dropped, and finally loads the new one.
            if (IsDisposed || exchange != (_exchange.SelectedItem as string)) return;
            Fill(rows.OrderBy(r => r.Symbol, StringComparer.OrdinalIgnoreCase).ToList(), group);
            if (rows.Count == 0) _status.Text = "No scripts for this exchange.";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            _status.ForeColor = Color.FromArgb(170, 30, 30);
            _status.Text = ex is ApiException api ? api.Message : "Cannot reach the server.";
        }
        finally
        {
            _busy = false;
            if (exchange != ((_exchange.SelectedItem as string) ?? "NSE")) await LoadAsync();   // the exchange changed meanwhile
        }
    }
}
