using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace RensaVio.Services;

/// <summary>
/// JSON over HTTP to the trading server. Sign-in: <c>POST api/login</c> {user_id, password, server}
/// answers {token, user_id, name, system_id, role} or, for an authenticator account,
/// {two_factor: true, challenge, setup, secret, message}; <c>POST api/login/verify-2fa</c>
/// {challenge, code, server} answers like a sign-in; <c>POST api/logout</c>. Every call sends
/// the token as a Bearer header; a non-2xx answer's {"message"} becomes an <see cref="ApiException"/>.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;

    public ApiClient(string baseUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
    }

    /// <summary>The session's token, sent on every call.</summary>
    public string Token { get; set; } = "";

    public Task<JsonDocument> GetJsonAsync(string path, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, path, null, ct);

    public Task<JsonDocument> PostJsonAsync(string path, object body) =>
        SendAsync(HttpMethod.Post, path, body, default);

    public Task<JsonDocument> PutJsonAsync(string path, object body) =>
        SendAsync(HttpMethod.Put, path, body, default);

    public async Task<Session> LoginAsync(string userId, string password, ServerProfile server)
    {
        using var doc = await PostJsonAsync("api/login", new { user_id = userId, password, server = server.LoginKey });
        var root = doc.RootElement;
        if (root.TryGetProperty("two_factor", out var tf) && tf.ValueKind == JsonValueKind.True)
        {
            throw new TwoFactorRequiredException(Text(root, "challenge"),
                root.TryGetProperty("setup", out var setup) && setup.ValueKind == JsonValueKind.True,
                Text(root, "secret"), Text(root, "message"));
        }
        return ToSession(root, server);
    }

    public async Task<Session> CompleteTwoFactorAsync(string challenge, string code, ServerProfile server)
    {
        using var doc = await PostJsonAsync("api/login/verify-2fa", new { challenge, code, server = server.LoginKey });
        return ToSession(doc.RootElement, server);
    }

    /// <summary>Ends the session on the server; signing out locally never fails on it.</summary>
    public async Task LogoutAsync()
    {
        try
        {
            using var _ = await PostJsonAsync("api/logout", new { });
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { }
        Token = "";
    }

    public void Dispose() => _http.Dispose();

    private Session ToSession(JsonElement root, ServerProfile server)
    {
        Token = Text(root, "token");
        return new Session
        {
            ServerName = server.Name,
            BaseUrl = server.BaseUrl,
            Token = Token,
            UserId = root.TryGetProperty("user_id", out var id) && id.TryGetInt64(out var n) ? n : 0,
            Name = Text(root, "name"),
            SystemId = Text(root, "system_id"),
            Role = Text(root, "role"),
        };
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path.TrimStart('/'));
        if (Token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, ct);
        string text = await response.Content.ReadAsStringAsync();
        JsonDocument? doc = null;
        try { doc = JsonDocument.Parse(text.Length == 0 ? "{}" : text); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { }

        if (response.IsSuccessStatusCode) return doc!;
        string message = doc is not null ? Text(doc.RootElement, "message") : "";
        doc?.Dispose();
        throw new ApiException(message.Length > 0 ? message : $"Server error ({(int)response.StatusCode}).");
    }

    private static string Text(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()
            : "";
}

/// <summary>The server refused a call; the message is the server's own, shown to the user.</summary>
public sealed class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}

/// <summary>The account needs an authenticator code before the sign-in completes.</summary>
public sealed class TwoFactorRequiredException : Exception
{
    public TwoFactorRequiredException(string challenge, bool setup, string secret, string message)
        : base(message.Length > 0 ? message : "Enter the code from your Authenticator app.")
    {
        Challenge = challenge;
        Setup = setup;
        Secret = secret;
    }

    public string Challenge { get; }

    /// <summary>True when the account has no authenticator yet and must add <see cref="Secret"/>.</summary>
    public bool Setup { get; }

    public string Secret { get; }
}
