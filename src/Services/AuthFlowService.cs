/*
 * Obtains and renews Hub OAuth tokens through HuggingFaceAuthService, which offers four things:
 * browser sign-in (PKCE with a loopback callback), device-code sign-in, refresh, and a lookup of
 * the account name. Device sign-in takes two calls: RequestDeviceCodeAsync first, then
 * PollForTokenAsync with its result. Every token request goes through PostTokenAsync, and every
 * HTTP call goes through SendAsync, which turns transport failures into AuthFlowException.
 * Failures reach callers as AuthFlowException, carrying an AuthFailure kind and a localized
 * message. Tokens from sign-in carry no user name; GetUserNameAsync can supply it, and
 * RefreshAsync carries the old one over.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using HuggingFaceDownloader.Localization;

namespace HuggingFaceDownloader.Services;

/// <summary>
/// ExpiresAtUnix is in Unix seconds, and 0 means the server gave no lifetime.
/// </summary>
public sealed record AuthToken(
    string AccessToken,
    string RefreshToken,
    long ExpiresAtUnix,
    string UserName)
{
    /// <summary>
    /// True if the token expires within the given margin.
    /// </summary>
    public bool IsExpiredOrSoon(TimeSpan margin)
    {
        // A token with no known expiry is never reported as expiring.
        if (ExpiresAtUnix <= 0)
            return false;

        var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Example: ExpiresAtUnix 1000, now 940, margin 60s gives 940 + 60 >= 1000, so true;
        // fractional seconds of the margin are dropped.
        return nowUnix + (long)margin.TotalSeconds >= ExpiresAtUnix;
    }
}

/// <summary>
/// ExpiresIn and Interval are seconds; PollForTokenAsync treats ExpiresIn 0 as no deadline and
/// raises an Interval below 1 to 1.
/// </summary>
public sealed record DeviceCodeInfo(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    string VerificationUriComplete,
    int ExpiresIn,
    int Interval);

/// <summary>
/// Kind lets callers tell denial, expiry, network trouble and the other AuthFailure cases apart
/// without parsing the localized message.
/// </summary>
public sealed class AuthFlowException(AuthFailure kind, string message, Exception? inner = null) : Exception(message, inner)
{
    public AuthFailure Kind { get; } = kind;
}

/// <summary>
/// OAuth sign-in against the Hub: browser sign-in (authorization code with PKCE, loopback
/// callback), device code, refresh, and the name behind a token. The client id comes from the
/// HfOAuthClientId assembly metadata set at build time.
/// </summary>
public sealed class HuggingFaceAuthService : IDisposable
{
    /// <summary>
    /// The same scopes are sent with the authorize request and the device-code request.
    /// </summary>
    private const string Scope = "openid profile read-repos gated-repos";

    private readonly string _endpoint = HuggingFaceApiClient.EndpointFromEnvironment();
    /// <summary>
    /// Empty when the assembly has no HfOAuthClientId metadata; IsConfigured is then false and both
    /// sign-in entry points throw NotConfigured.
    /// </summary>
    private readonly string _clientId = typeof(HuggingFaceAuthService).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "HfOAuthClientId")?.Value ?? "";
    /// <summary>
    /// One client serves every request and is released by Dispose.
    /// </summary>
    private readonly HttpClient _http = new();

    public bool IsConfigured => !string.IsNullOrEmpty(_clientId);

    /// <summary>
    /// Hands the authorize URL to openUrl and waits for the browser to come back to a loopback
    /// listener, then exchanges the code.
    /// </summary>
    public async Task<AuthToken> LoginWithBrowserAsync(Action<string> openUrl, CancellationToken ct)
    {
        EnsureConfigured();
        // The 32 random bytes become a 43-character verifier; the challenge is the base64url
        // SHA-256 of its ASCII bytes (S256), and state ties the callback to this request.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        HttpListener listener;
        string redirectUri;
        try
        {
            // Binding port 0 lets the OS choose a free port; the probe is stopped so that
            // HttpListener can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // This exact redirect URI is sent again in the code exchange below.
            redirectUri = $"http://127.0.0.1:{port}/callback";
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
        }
        catch (Exception ex)
        {
            // Any failure while choosing or binding the port is reported as
            // BrowserFlowUnavailable, keeping the original exception as inner.
            throw new AuthFlowException(AuthFailure.BrowserFlowUnavailable, LocalizationService.Instance["Auth.BrowserUnavailable"], ex);
        }

        using (listener)
        {
            // An empty parsed collection is used because its ToString URL-encodes every key and
            // value.
            var query = HttpUtility.ParseQueryString("");
            query["response_type"] = "code";
            query["client_id"] = _clientId;
            query["redirect_uri"] = redirectUri;
            query["scope"] = Scope;
            query["state"] = state;
            query["code_challenge"] = challenge;
            query["code_challenge_method"] = "S256";
            // The caller decides how to show the URL; this method only waits for the callback.
            openUrl($"{_endpoint}/oauth/authorize?{query}");

            // Requests other than the callback (a browser's favicon, say) are answered and skipped.
            HttpListenerContext context;
            while (true)
            {
                // WaitAsync lets ct end the wait; disposing the listener then stops it.
                context = await listener.GetContextAsync().WaitAsync(ct).ConfigureAwait(false);
                if (context.Request.Url?.AbsolutePath == "/callback")
                    break;
                context.Response.StatusCode = 404;
                context.Response.Close();
            }

            var answer = context.Request.QueryString;
            // The page is sent before the answer is checked, so the browser gets a reply even when
            // the sign-in fails.
            var page = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><p>{LocalizationService.Instance["Auth.CallbackPage"]}</p>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, ct).ConfigureAwait(false);
            context.Response.Close();

            if (answer["error"] == "access_denied")
                throw new AuthFlowException(AuthFailure.Denied, LocalizationService.Instance["Auth.Denied"]);
            // Other errors also land here, because an error callback carries no code.
            if (answer["state"] != state || string.IsNullOrEmpty(answer["code"]))
                throw new AuthFlowException(AuthFailure.Failed, LocalizationService.Instance["Auth.Failed"]);

            // The verifier and redirect URI must match the authorize request for the server to
            // accept the code.
            var (token, _) = await PostTokenAsync(new()
            {
                ["grant_type"] = "authorization_code",
                ["code"] = answer["code"]!,
                ["redirect_uri"] = redirectUri,
                ["client_id"] = _clientId,
                ["code_verifier"] = verifier,
            }, ct).ConfigureAwait(false);
            return token ?? throw new AuthFlowException(AuthFailure.Failed, LocalizationService.Instance["Auth.Failed"]);
        }
    }

    public async Task<DeviceCodeInfo> RequestDeviceCodeAsync(CancellationToken ct)
    {
        EnsureConfigured();
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Post, _endpoint + "/oauth/device")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["client_id"] = _clientId, ["scope"] = Scope }),
        }, ct).ConfigureAwait(false);
        // A non-success status skips parsing and goes straight to Failed.
        var dc = response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<DeviceCodeResponse>(ct).ConfigureAwait(false)
            : null;
        // Only these three fields are required.
        if (dc?.DeviceCode == null || dc.UserCode == null || dc.VerificationUri == null)
            throw new AuthFlowException(AuthFailure.Failed, LocalizationService.Instance["Auth.Failed"]);
        return new DeviceCodeInfo(dc.DeviceCode, dc.UserCode, dc.VerificationUri, dc.VerificationUriComplete!, dc.ExpiresIn, dc.Interval);
    }

    /// <summary>Polls every Interval seconds until the user approves or denies the code, or it expires.</summary>
    public async Task<AuthToken> PollForTokenAsync(DeviceCodeInfo dc, CancellationToken ct)
    {
        var interval = Math.Max(1, dc.Interval);
        // The deadline is measured from when polling starts, not from when the code was issued.
        var deadline = DateTime.UtcNow.AddSeconds(dc.ExpiresIn);
        while (true)
        {
            // The wait comes before each request, including the first; cancelling ct throws from
            // the delay.
            await Task.Delay(TimeSpan.FromSeconds(interval), ct).ConfigureAwait(false);
            if (dc.ExpiresIn > 0 && DateTime.UtcNow >= deadline)
                throw new AuthFlowException(AuthFailure.Expired, LocalizationService.Instance["Auth.Expired"]);

            var (token, error) = await PostTokenAsync(new()
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["device_code"] = dc.DeviceCode,
                ["client_id"] = _clientId,
            }, ct).ConfigureAwait(false);
            // A token wins over any error value; error codes not listed here end as Failed.
            switch (token, error)
            {
                case ({ } t, _):
                    return t;
                case (_, "authorization_pending"):
                    continue;
                case (_, "slow_down"):
                    // The slower pace persists, e.g. 5s becomes 10s, then 15s.
                    interval += 5;
                    continue;
                case (_, "access_denied"):
                    throw new AuthFlowException(AuthFailure.Denied, LocalizationService.Instance["Auth.Denied"]);
                case (_, "expired_token"):
                    throw new AuthFlowException(AuthFailure.Expired, LocalizationService.Instance["Auth.Expired"]);
                default:
                    throw new AuthFlowException(AuthFailure.Failed, LocalizationService.Instance["Auth.Failed"]);
            }
        }
    }

    /// <summary>A new token pair, or null when the refresh token is no longer accepted.</summary>
    public async Task<AuthToken?> RefreshAsync(AuthToken token)
    {
        // Refresh cannot be cancelled by the caller.
        var (refreshed, error) = await PostTokenAsync(new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = token.RefreshToken,
            ["client_id"] = _clientId,
        }, CancellationToken.None).ConfigureAwait(false);
        if (refreshed != null)
            return refreshed with { RefreshToken = refreshed.RefreshToken ?? token.RefreshToken, UserName = token.UserName };
        // Only invalid_grant means the user must sign in again; any other error, or a network
        // failure, throws.
        if (error == "invalid_grant")
            return null;
        throw new AuthFlowException(AuthFailure.Failed, LocalizationService.Instance["Auth.Failed"]);
    }

    /// <summary>The account name behind the token, or null when the token is refused.</summary>
    public async Task<string?> GetUserNameAsync(string accessToken, CancellationToken ct = default)
    {
        // SendAsync disposes this request.
        var request = new HttpRequestMessage(HttpMethod.Get, _endpoint + "/api/whoami-v2");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        // 401 means the token is refused; any other non-success status throws Failed.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return null;
        if (!response.IsSuccessStatusCode)
            throw new AuthFlowException(AuthFailure.Failed, LocalizationService.Instance["Auth.Failed"]);
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
        // A body without a name property gives null, the same as a refused token.
        return json.TryGetProperty("name", out var name) ? name.GetString() : null;
    }

    /// <summary>Posts to the token endpoint: the token on success, else the OAuth error code.</summary>
    private async Task<(AuthToken? Token, string? Error)> PostTokenAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Post, _endpoint + "/oauth/token")
        {
            Content = new FormUrlEncodedContent(form),
        }, ct).ConfigureAwait(false);
        TokenResponse? answer = null;
        // Error responses are parsed too, because their error field is the OAuth error code
        // callers switch on.
        try { answer = await response.Content.ReadFromJsonAsync<TokenResponse>(ct).ConfigureAwait(false); }
        catch (JsonException) { /* not JSON: no error code to report */ }
        if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(answer?.AccessToken))
        {
            // Example: expires_in 3600 at now 1000 gives 4600; a missing or non-positive lifetime
            // gives 0.
            var expiresAt = answer.ExpiresIn > 0 ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() + answer.ExpiresIn : 0;
            // UserName is left null for callers to fill, and RefreshToken is null when the server
            // omitted it.
            return (new AuthToken(answer.AccessToken, answer.RefreshToken!, expiresAt, null!), null);
        }
        // Error is null when the body was not JSON, which callers treat as a plain failure.
        return (null, answer?.Error);
    }

    /// <summary>Sends a request; a transport failure becomes AuthFlowException(Network).</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The request is disposed whether sending succeeds or throws.
        using (request)
        {
            try
            {
                return await _http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                throw new AuthFlowException(AuthFailure.Network, LocalizationService.Instance["Auth.Network"], ex);
            }
        }
    }

    private void EnsureConfigured()
    {
        if (!IsConfigured)
            throw new AuthFlowException(AuthFailure.NotConfigured, LocalizationService.Instance["Auth.NotConfigured"]);
    }

    /// <summary>
    /// Base64url without padding: 32 bytes encode to 44 characters ending in one '=', which is
    /// trimmed to 43.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// TokenResponse reads both success bodies and OAuth error bodies from the token endpoint.
    /// </summary>
    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("expires_in")] public long ExpiresIn { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }

    /// <summary>
    /// DeviceCodeResponse is the JSON body from the device endpoint, checked in
    /// RequestDeviceCodeAsync before it becomes DeviceCodeInfo.
    /// </summary>
    private sealed class DeviceCodeResponse
    {
        [JsonPropertyName("device_code")] public string? DeviceCode { get; set; }
        [JsonPropertyName("user_code")] public string? UserCode { get; set; }
        [JsonPropertyName("verification_uri")] public string? VerificationUri { get; set; }
        [JsonPropertyName("verification_uri_complete")] public string? VerificationUriComplete { get; set; }
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        [JsonPropertyName("interval")] public int Interval { get; set; }
    }
}
