/*
 * Collects a server, user ID and password and signs in through an ApiClient, exposing the
 * resulting Session once DialogResult is OK. The first click calls LoginAsync; if it throws
 * TwoFactorRequiredException, the form keeps the client, challenge and server in fields, shows the
 * code box and relabels the button, and the next click calls CompleteTwoFactorAsync on that same
 * client. Success saves the server and user ID to LocalSettings for the next start and disposes
 * the pending client.
 */
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>Login with the member's user ID and password, with an Authenticator code step when the server asks for it.</summary>
public sealed class LoginForm : Form
{
    /// <summary>
    /// Null until a password login or code verification succeeds; read it after the dialog returns
    /// OK.
    /// </summary>
    public Session? Session { get; private set; }

    private readonly ComboBox _server = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _userId = new();
    private readonly TextBox _password = new() { UseSystemPasswordChar = true };
    /// <summary>
    /// Hidden until a code is requested; its visibility also switches DoLoginAsync into the
    /// verification branch and makes SetBusy lock the credential fields.
    /// </summary>
    private readonly TextBox _otp = new() { Visible = false };
    private readonly Label _otpHint = new() { Visible = false, AutoSize = false };
    private readonly Button _login = new() { Text = "Login" };
    private readonly Label _error = new();
    /// <summary>
    /// Loaded once when the form is built; supplies the last server and user ID and receives them
    /// again on success.
    /// </summary>
    private readonly LocalSettings _settings = LocalSettings.Load();

    /// <summary>
    /// Positioned from the client size by PositionVersion rather than by a fixed location.
    /// </summary>
    private readonly Label _version;

    public LoginForm()
    {
        Text = "Login";
        Font = Theme.Ui(10);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(380, 470);
        BackColor = Color.White;
        // Window icon made from a 32-pixel logo bitmap, which the using block disposes afterward.
        using (var logoIcon = Icons.Make(IconKind.Logo, 32)) Icon = Icon.FromHandle(logoIcon.GetHicon());

        var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Theme.Navy };
        var logo = new PictureBox
        {
            Image = Icons.Make(IconKind.Logo, Dpi.S(40)),
            SizeMode = PictureBoxSizeMode.AutoSize,
            Location = new Point(28, 26),
            BackColor = Color.Transparent,
        };
        var title = new Label
        {
            Text = "ZENITH DESK",
            ForeColor = Color.White,
            Font = Theme.Ui(16, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(78, 22),
        };
        var subtitle = new Label
        {
            Text = "Zenith Desk Markets",
            ForeColor = Color.FromArgb(170, 185, 205),
            Font = Theme.Ui(9.5f),
            AutoSize = true,
            Location = new Point(80, 52),
        };
        header.Controls.AddRange([logo, title, subtitle]);

        _server.DisplayMember = "Name";
        foreach (var profile in ServerProfile.All) _server.Items.Add(profile);
        // Matches the saved server by exact name or by the saved text containing a profile name,
        // ignoring case; with no saved value or no match it falls back to ServerProfile.Alpha.
        var lastSelected = ServerProfile.All.FirstOrDefault(s => s.Name.Equals(_settings.LastServer, StringComparison.OrdinalIgnoreCase)
            || (_settings.LastServer ?? "").Contains(s.Name, StringComparison.OrdinalIgnoreCase)) ?? ServerProfile.Alpha;
        _server.SelectedItem = lastSelected;
        _userId.Text = _settings.LastUserId;
        // Inputs share one 316-pixel column at x 32, spaced 50 pixels apart.
        const int x = 32, w = 316;
        Place(_server, x, 118, w); Place(_userId, x, 168, w);
        Place(_password, x, 218, w); Place(_otp, x, 268, w);
        // Eight characters are allowed, while DoLoginAsync requires at least six.
        _otp.MaxLength = 8;
        Hint(_userId, "User ID"); Hint(_password, "Password"); Hint(_otp, "6-digit Authenticator code");
        _otpHint.SetBounds(x, 300, w, 36);
        _otpHint.Font = Theme.Ui(8);
        _otpHint.ForeColor = Theme.TextDark;
        _login.SetBounds(x, 344, w, 44);
        _login.FlatStyle = FlatStyle.Flat;
        _login.FlatAppearance.BorderSize = 0;
        _login.BackColor = Theme.Accent;
        _login.ForeColor = Color.White;
        _login.Font = Theme.Ui(12, FontStyle.Bold);
        _login.Cursor = Cursors.Hand;
        _login.Click += async (_, _) => await DoLoginAsync();
        _error.SetBounds(x, 396, w, 36);
        _error.ForeColor = Theme.Down;
        _error.Font = Theme.Ui(9);
        _error.TextAlign = ContentAlignment.TopLeft;

        // App version, kept in the bottom-right corner.
        _version = new Label
        {
            Text = AppInfo.VersionLabel,
            AutoSize = true,
            Font = Theme.Ui(10, FontStyle.Bold),
            ForeColor = Theme.TextDark,
        };
        Controls.AddRange([header, _server, _userId, _password, _otp, _otpHint, _login, _error, _version]);
        // Repositioned on first show and on every resize, keeping the label at the bottom-right
        // margin.
        Shown += (_, _) => PositionVersion();
        Resize += (_, _) => PositionVersion();
        Dpi.Apply(this);

        AcceptButton = _login;
        // Focus goes to the password box when a saved user ID was filled in, otherwise to the user
        // ID box.
        Shown += (_, _) => (string.IsNullOrEmpty(_userId.Text) ? _userId : _password).Focus();
    }

    /// <summary>
    /// Right and bottom margins are 14 and 10, scaled by Dpi.S and measured from the label's
    /// preferred size.
    /// </summary>
    private void PositionVersion() => _version.Location = new Point(ClientSize.Width - _version.PreferredWidth - Dpi.S(14),
        ClientSize.Height - _version.PreferredHeight - Dpi.S(10));

    /// <summary>Grey hint text inside an empty box (.NET Framework's TextBox has no placeholder).</summary>
    private static void Hint(TextBox box, string text)
    {
        // The label sits inside the box at (2, 3) and turns clicks into focus, so the box still
        // responds under the hint.
        var hint = new Label { Text = text, ForeColor = Theme.TextMuted, BackColor = Color.White, AutoSize = true, Location = new Point(2, 3), Cursor = Cursors.IBeam };
        hint.Click += (_, _) => box.Focus();
        // Tracks the text length, so the hint also hides when text is set in code.
        box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
        box.Controls.Add(hint);
        // Set once now because text may already be there, such as the saved user ID.
        hint.Visible = box.TextLength == 0;
    }

    private static void Place(Control c, int x, int y, int w)
    {
        // Every placed input gets the same 30-pixel height, font and white background.
        c.SetBounds(x, y, w, 30);
        c.Font = Theme.Ui(11);
        c.BackColor = Color.White;
    }

    /// <summary>
    /// Kept between the two clicks of a code login, so verification reuses the first step's client
    /// and server.
    /// </summary>
    private ApiClient? _pendingApi;
    private ServerProfile? _pendingServer;
    /// <summary>
    /// Empty until a code is requested; a non-empty value is one of the conditions for the
    /// verification branch.
    /// </summary>
    private string _challenge = "";

    private async Task DoLoginAsync()
    {
        _error.Text = "";
        var server = (ServerProfile)_server.SelectedItem!;
        // Unavailable server profiles are rejected before any request.
        if (!server.Available)
        {
            _error.Text = $"{server.Name} server is not available yet.";
            return;
        }
        var id = _userId.Text.Trim();
        var password = _password.Text;
        // The user ID is trimmed, but the password is used exactly as typed.
        if (id.Length == 0 || password.Length == 0)
        {
            _error.Text = "Enter User ID and Password.";
            return;
        }
        SetBusy(true);
        try
        {
            // Verification runs only when the code box is showing and the first step left a
            // client, server and challenge; otherwise a fresh password login starts.
            if (_otp.Visible && _pendingApi != null && _pendingServer != null && _challenge.Length > 0)
            {
                var otp = _otp.Text.Trim();
                // Returning here still runs finally, so the form leaves the busy state.
                if (otp.Length < 6) { _error.Text = "Enter the 6-digit Authenticator code."; return; }
                // Uses the server saved with the challenge, not the current selection.
                Session = await _pendingApi.CompleteTwoFactorAsync(_challenge, otp, _pendingServer);
                FinishOk(id, server);
                return;
            }
            // Any earlier client is disposed before a new one targets the selected server's base
            // URL.
            _pendingApi?.Dispose();
            _pendingApi = new ApiClient(server.BaseUrl);
            Session = await _pendingApi.LoginAsync(id, password, server);
            FinishOk(id, server);
        }
        catch (TwoFactorRequiredException twoFactor)
        {
            // After these changes the finally block's SetBusy keeps the credential fields locked,
            // because the code box is now visible.
            _challenge = twoFactor.Challenge;
            _pendingServer = server;
            _otp.Visible = true;
            _otpHint.Visible = true;
            // Setup responses with a non-empty secret show that secret in the hint; others show a
            // short prompt.
            _otpHint.Text = twoFactor.Setup && twoFactor.Secret.Length > 0
                ? "Google Authenticator me key add karo:\n" + twoFactor.Secret
                : "Authenticator app ka 6-digit code dalo.";
            _login.Text = "Verify code";
            _otp.Focus();
            _error.Text = twoFactor.Message;
        }
        catch (ApiException ex)
        {
            _error.Text = ex.Message;
        }
        catch (Exception ex)
        {
            // Transport failures and timeouts or cancellations get a fixed connection message; any
            // other error shows its own message.
            _error.Text = ex is HttpRequestException or TaskCanceledException
                ? "Could not reach the server. Check your internet and try again." : ex.Message;
        }
        finally
        {
            // Skipped if the form was disposed during the await.
            if (!IsDisposed) SetBusy(false);
        }
    }

    private void FinishOk(string id, ServerProfile server)
    {
        _settings.LastServer = server.Name;
        _settings.LastUserId = id;
        _settings.Save();
        _pendingApi?.Dispose();
        _pendingApi = null;
        // Setting DialogResult closes the modal form and returns OK to its caller.
        DialogResult = DialogResult.OK;
    }

    private void SetBusy(bool busy)
    {
        _login.Enabled = !busy;
        // While the code box is visible, server, user ID and password stay disabled even when
        // idle, so the code verifies the same login.
        _server.Enabled = !busy && !_otp.Visible;
        _userId.Enabled = !busy && !_otp.Visible;
        _password.Enabled = !busy && !_otp.Visible;
        _otp.Enabled = !busy;
        // When idle in the code step the label is left alone, so it keeps reading "Verify code".
        if (busy)
        {
            _login.Text = _otp.Visible ? "Verifying..." : "Logging in...";
        }
        else if (!_otp.Visible)
        {
            _login.Text = "Login";
        }
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }
}
