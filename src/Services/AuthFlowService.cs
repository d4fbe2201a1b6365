using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;

namespace HuggingFaceDownloader.Services;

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
        // A non-positive expiry is treated as "no known expiry", so such a token is never reported
        // as expiring.
        if (ExpiresAtUnix <= 0)
            return false;

        var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A token counts as expiring once now plus the margin reaches it, e.g. expiry 1000 with
        // margin 60 flags from 940 on.
        return nowUnix + (long)margin.TotalSeconds >= ExpiresAtUnix;
    }
}

public sealed record DeviceCodeInfo(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    string VerificationUriComplete,
    int ExpiresIn,
    int Interval);

public sealed class AuthFlowException(AuthFailure kind, string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// Callers can branch on this failure kind.
    /// </summary>
    public AuthFailure Kind { get; } = kind;
}
