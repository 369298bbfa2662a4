using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// The "User Info" tab of <see cref="UserDetailsForm"/>: the user's record from <c>GET api/user/{id}</c>
/// (read by the user list's own rules), with links that open the related tabs.
/// </summary>
public sealed class UserInfoPage : Panel
{
    private readonly ApiClient _api;
    private readonly bool _preview;
    private readonly Action<string> _onOpenTab;
    private readonly TableLayoutPanel _table = new() { ColumnCount = 3, AutoSize = true, Location = new Point(Dpi.S(24), Dpi.S(56)) };
    private readonly Label _status = new() { AutoSize = true, ForeColor = Theme.TextMuted, Location = new Point(Dpi.S(26), Dpi.S(30)) };
    private readonly Font _captionFont = Theme.Ui(9.5f, FontStyle.Bold);
    private UserListRow _user;

    public UserInfoPage(ApiClient api, Session session, UserListRow user, Action<string> onOpenTab)
    {
        _api = api;
        // The page is in preview when the session token is "preview"; no request is made then and
        // only the row passed in is shown.
        _preview = session.Token == "preview";
        _user = user;
        _onOpenTab = onOpenTab;
        BackColor = Color.White;
        Font = Theme.Ui(9.5f);
        AutoScroll = true;
        var heading = new Label { Text = "User Info", AutoSize = true, Font = Theme.Ui(12, FontStyle.Bold), Location = new Point(Dpi.S(24), Dpi.S(6)) };
        Controls.AddRange([heading, _status, _table]);
        // Fill with the row passed in straight away, so the tab has content before any request
        // returns.
        Fill();
        // The record is fetched again every time the tab is shown, not only the first time.
        VisibleChanged += async (_, _) => { if (Visible) await LoadAsync(); };
    }

    private async Task LoadAsync()
    {
        if (_preview) return;
        _status.Text = "Loading…";
        try
        {
            using var doc = await _api.GetJsonAsync($"api/user/{_user.Id}");
            if (doc.RootElement.TryGetProperty("user", out var person) && person.ValueKind == JsonValueKind.Object)
            {
                // Wrap the single user object as {"rows":[…]} so UserListData.Parse reads it by
                // the same rules as the user list.
                using var rows = JsonDocument.Parse("{\"rows\":[" + person.GetRawText() + "]}");
                // If the parse yields no row, the previous _user is kept.
                if (UserListData.Parse(rows.RootElement).FirstOrDefault() is { } row) _user = row;
            }
            // The form may have closed while the request was pending, so skip filling the disposed
            // page.
            if (IsDisposed) return;
            Fill();
            _status.Text = "";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Server errors show their own message; transport failures and timeouts show a fixed
            // text.
            _status.Text = ex is ApiException ? ex.Message : "Cannot reach the server.";
        }
    }

    private void Fill()
    {
        string On(bool v) => v ? "On" : "Off";
        // A missing date shows as "—". The hh/tt format gives a 12-hour clock, e.g. "05-03-2024
        // 02:30 PM".
        string When(DateTime? t) => t?.ToString("dd-MM-yyyy hh:mm tt", Draw.In) ?? "—";
        var u = _user;
        _table.SuspendLayout();
        foreach (var old in _table.Controls.Cast<Control>().ToList()) old.Dispose();   // release the last fill's labels and links
        _table.Controls.Clear();
        // The third item names the tab the link opens; an empty string means the row has no link.
        foreach (var (caption, value, tab) in new (string, string, string)[]
                 {
                     ("User ID", u.Id.ToString(Draw.In), ""), ("Username", u.Username, ""), ("Name", u.Name, ""),
                     ("Type", u.TypeLabel, ""), ("Parent", u.Parent, ""),
                     ("Credit", Draw.Money(u.Credit), "Credit"), ("Balance", Draw.Money(u.Balance), "Account Summary"),
                     ("P/L Sharing", u.PlShare.ToString("0.##", Draw.In) + "%", "Share Details"),
                     ("Status", u.Active ? "Active" : "Inactive", ""), ("Bet", On(u.Bet), ""), ("Close Only", On(u.CloseOnly), ""),
                     ("Margin Sq. Off", On(u.MarginSquareOff), ""),
                     ("Created", When(u.Created), ""), ("Last Login", When(u.LastLogin), "Positions"),
                 })
        {
            _table.Controls.Add(new Label { Text = caption + " :", AutoSize = true, Font = _captionFont, Margin = new Padding(0, Dpi.S(6), Dpi.S(16), 0) });
            _table.Controls.Add(new Label { Text = value, AutoSize = true, Margin = new Padding(0, Dpi.S(6), Dpi.S(24), 0) });
            if (tab.Length == 0)
            {
                // An empty label keeps the three-column table aligned; without it the next caption
                // would fall into the link column.
                _table.Controls.Add(new Label { AutoSize = true });
                continue;
            }
            var link = new LinkLabel { Text = "Open " + tab, AutoSize = true, Margin = new Padding(0, Dpi.S(6), 0, 0) };
            link.LinkClicked += (_, _) => _onOpenTab(tab);
            _table.Controls.Add(link);
        }
        _table.ResumeLayout();
    }
}
