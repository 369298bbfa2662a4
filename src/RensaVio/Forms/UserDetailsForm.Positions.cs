using RensaVio.Services;

namespace RensaVio.Forms;

/// <summary>The Positions tab's loading half of <see cref="UserDetailsForm"/>.</summary>
public sealed partial class UserDetailsForm
{
    /// <summary>Loads the user's open positions when the Positions tab is showing; the other tabs load themselves.</summary>
    private async Task LoadTabAsync()
    {
        // Other tabs load themselves, so this method does nothing for them.
        if (_active != "Positions") return;
        try
        {
            PositionData data;
            if (_preview) data = PositionData.Sample();
            else
            {
                data = new PositionData();
                string url = $"api/admin/reports/open-positions?user_id={_user.Id}";
                // While the feed is still warming, retry a few times before showing what came back.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    using var doc = await _api.GetJsonAsync(url);
                    data = PositionData.Parse(doc.RootElement);
                    if (!data.Warming) break;
                    await Task.Delay(1200);
                }
            }
            if (IsDisposed) return;
            FillPositions(data);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            if (IsDisposed) return;
            _grid.Rows.Clear();
            // API errors show their own message; transport failures and timeouts show a generic
            // line.
            _footLeft.Text = ex is ApiException ? ex.Message : "Cannot reach the server.";
        }
    }
}
