/*
 * A modal dialog that switches four desktop alert triggers on or off, each as an On/Off radio pair
 * in its own row. The constructor builds the layout, sets every pair to Off, and hooks Shown so
 * LoadAsync can read notification_settings and flip pairs to match the server. SubmitAsync posts
 * the four visible choices plus two hidden flags back under a value wrapper. A shared _busy flag
 * stops a load and a save from overlapping, and a preview session skips both requests. API, HTTP
 * and cancellation errors from either call are shown in the status label.
 */
using System.Net.Http;
using System.Text.Json;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>
/// Notification Alert: which desktop alerts fire — market/pending/stoploss/delete order.
/// A radio pair per trigger, loaded from the server (`value` or `data` object of `notification_settings`)
/// and saved back with POST /api/settings/notification_settings. Preview loads Off.
/// </summary>
public sealed class NotificationAlertForm : Form
{
    private static readonly Color PanelGrey = Color.FromArgb(220, 220, 220);
    private static readonly Color SubmitGreen = Color.FromArgb(34, 158, 58);
    private static readonly Color ResetBrown = Color.FromArgb(72, 44, 54);

    private readonly ApiClient _api;
    /// <summary>
    /// True when the session token equals "preview"; LoadAsync and SubmitAsync then return at once,
    /// so the form only shows its Off defaults.
    /// </summary>
    private readonly bool _preview;
    private readonly RadioButton _marketOn, _marketOff, _pendingOn, _pendingOff, _stopOn, _stopOff, _deleteOn, _deleteOff;
    private readonly Label _status = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Set before the first await and cleared in finally, so pressing Submit while the initial load
    /// is still pending does nothing.
    /// </summary>
    private bool _busy;
    // Non-visible flags, preserved on save.
    private bool _execute = true, _sound = true;

    public NotificationAlertForm(ApiClient api, Session session)
    {
        _api = api;
        _preview = session.Token == "preview";
        Text = "Notification Alert";
        Font = Theme.Ui(9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(390, 520);
        BackColor = PanelGrey;

        var header = new Label { Text = "Setting", Font = Theme.Ui(9.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent, Bounds = new Rectangle(0, 18, 390, 24) };

        (_marketOn, _marketOff) = Pair();
        (_pendingOn, _pendingOff) = Pair();
        (_stopOn, _stopOff) = Pair();
        (_deleteOn, _deleteOff) = Pair();

        var controls = new List<Control> { header };
        var rows = new[] { ("Market Order :", _marketOn, _marketOff), ("Pending Order :", _pendingOn, _pendingOff),
            ("StopLoss Order :", _stopOn, _stopOff), ("Delete Order :", _deleteOn, _deleteOff) };
        // Rows start at 58 and advance 34 each, so after four rows y is 194: the buttons sit at
        // 210 and the status label at 250.
        int y = 58;
        foreach (var (title, on, off) in rows)
        {
            var label = new Label { Text = title, Font = Theme.Ui(9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent, Bounds = new Rectangle(8, y, 168, 24) };
            // Each pair gets its own Panel because radio buttons are exclusive per container;
            // without it all eight buttons would share the form and only one could be checked.
            var pair = new Panel { BackColor = Color.Transparent, Bounds = new Rectangle(184, y, 190, 26) };
            on.Location = new Point(0, 2); off.Location = new Point(72, 2);
            pair.Controls.Add(on); pair.Controls.Add(off);
            controls.Add(label); controls.Add(pair);
            y += 34;
        }

        var submit = Button("Submit", SubmitGreen, Color.White, new Point(28, y + 16));
        var reset = Button("Reset", ResetBrown, Color.White, new Point(200, y + 16));
        submit.Click += async (_, _) => await SubmitAsync();
        // Reset only changes the radios and clears the status; nothing is posted, so the server
        // keeps its values until Submit.
        reset.Click += (_, _) => SetAll(false);

        _status.Font = Theme.Ui(8.5f);
        _status.Bounds = new Rectangle(28, y + 56, 334, 22);
        _status.BackColor = Color.Transparent;

        controls.Add(submit);
        controls.Add(reset);
        controls.Add(_status);
        Controls.AddRange(controls.ToArray());

        // The Off buttons already start checked in Pair, and this also clears the status text.
        SetAll(false);   // both sides need a selection; default to Off until the server answers
        Dpi.Apply(this);
        // Loading on Shown lets the dialog appear with its Off defaults before the request
        // finishes.
        Shown += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_preview || _busy) return;
        _busy = true;
        try
        {
            using var doc = await _api.GetJsonAsync("api/settings/notification_settings");
            var root = doc.RootElement;
            // Prefers the value object and falls back to data; if neither exists, the default
            // JsonElement has kind Undefined and fails the object check below.
            var settings = root.TryGetProperty("value", out var value) ? value : root.TryGetProperty("data", out var data) ? data : default;
            if (settings.ValueKind != JsonValueKind.Object) return;   // keep the all-Off defaults
            Apply(_marketOn, _marketOff, Flag(settings, "market_order", false));
            Apply(_pendingOn, _pendingOff, Flag(settings, "pending_order", false));
            // The Delete Order row is driven by the delete_pending_order key.
            Apply(_deleteOn, _deleteOff, Flag(settings, "delete_pending_order", false));
            if (settings.TryGetProperty("stoploss_order", out _))   // may be absent from the payload
                Apply(_stopOn, _stopOff, Flag(settings, "stoploss_order", false));
            // Missing hidden flags fall back to true, matching their field initialisers, so a save
            // does not turn them off.
            _execute = Flag(settings, "execute_pending_order", true);
            _sound = Flag(settings, "trading_sound", true);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            _status.ForeColor = Color.FromArgb(170, 30, 30);
            // An ApiException shows its own message; transport failures and timeouts get a generic
            // text.
            _status.Text = ex is ApiException a ? a.Message : "Cannot reach the server.";
        }
        finally { _busy = false; }
    }

    private async Task SubmitAsync()
    {
        if (_preview || _busy) return;
        _busy = true;
        _status.ForeColor = Color.FromArgb(40, 40, 40);
        _status.Text = "Saving…";
        try
        {
            // All six keys are sent on every save, hidden flags included, so the body is {"value":
            // {market_order, pending_order, ...}}.
            var body = new Dictionary<string, object?>
            {
                ["market_order"] = _marketOn.Checked,
                ["pending_order"] = _pendingOn.Checked,
                ["execute_pending_order"] = _execute,
                ["delete_pending_order"] = _deleteOn.Checked,
                ["trading_sound"] = _sound,
                ["stoploss_order"] = _stopOn.Checked,
            };
            await _api.PostJsonAsync("api/settings/notification_settings", new { value = body });
            _status.ForeColor = Color.FromArgb(24, 120, 50);
            _status.Text = "Notification settings updated.";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            _status.ForeColor = Color.FromArgb(170, 30, 30);
            _status.Text = ex is ApiException a ? a.Message : "Cannot reach the server.";
        }
        finally { _busy = false; }
    }

    private void SetAll(bool on)
    {
        _marketOn.Checked = on; _marketOff.Checked = !on;
        _pendingOn.Checked = on; _pendingOff.Checked = !on;
        _stopOn.Checked = on; _stopOff.Checked = !on;
        _deleteOn.Checked = on; _deleteOff.Checked = !on;
        _status.Text = "";
    }

    /// <summary>
    /// Only one button is checked; the other in the same panel is unchecked by the radio grouping.
    /// </summary>
    private static void Apply(RadioButton on, RadioButton off, bool value) { if (value) on.Checked = true; else off.Checked = true; }

    /// <summary>
    /// Lenient boolean read: true/false as given; integers, where 1 or -3 give true and 0 gives
    /// false; 1.5 fails TryGetInt32 and gives false; "True" parses case-insensitively; "yes", null
    /// or a missing key give the fallback.
    /// </summary>
    private static bool Flag(JsonElement obj, string name, bool fallback)
    {
        if (!obj.TryGetProperty(name, out var el)) return fallback;
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => bool.TryParse(el.GetString(), out var b) ? b : fallback,
            _ => fallback,
        };
    }

    private static (RadioButton on, RadioButton off) Pair()
    {
        var on = new RadioButton { Text = "On", AutoSize = true, BackColor = Color.Transparent, Font = Theme.Ui(9f) };
        // Off starts checked so every row has a selection even before SetAll runs.
        var off = new RadioButton { Text = "Off", AutoSize = true, BackColor = Color.Transparent, Font = Theme.Ui(9f), Checked = true };
        return (on, off);
    }

    /// <summary>
    /// Every button gets the same fixed 150×32 size at the given point, flat and borderless.
    /// </summary>
    private static Button Button(string text, Color back, Color fore, Point at) => new()
    {
        Text = text, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore,
        Font = Theme.Ui(9f, FontStyle.Bold), Cursor = Cursors.Hand, UseVisualStyleBackColor = false,
        FlatAppearance = { BorderSize = 0 }, Bounds = new Rectangle(at.X, at.Y, 150, 32),
    };
}
