using System.Net;
using HuggingFaceDownloader.Models;

namespace HuggingFaceDownloader.Services;

/// <summary>
/// One authentication request per failed attempt. The downloader owns the
/// retry loop: it builds a request, calls
/// <see cref="AuthCoordinator.HandleAsync"/> and retries only when it answers
/// true.
/// </summary>
public sealed record AuthRequest(
    DownloadItem Item,
    HttpStatusCode StatusCode,
    DateTime AttemptStartedUtc);

/// <summary>
/// Turns HTTP 401/403 answers into sign-in and accept-terms decisions.
/// Token handling is delegated to <see cref="HuggingFaceAuthService"/> and
/// the dialogs to the prompt; one gate, so concurrent failures share a
/// single login window.
/// </summary>
public sealed class AuthCoordinator
{
    private readonly HuggingFaceApiClient _api;
    private readonly HuggingFaceAuthService _auth;
    private readonly AuthTokenStore _store;
    private readonly IAuthPrompt _prompt;

    /// <summary>
    /// Serializes every auth decision, so concurrent 401s or 403s see one dialog and reuse its
    /// outcome.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, DateTime> _termsConfirmedUtc = new();
    private DateTime _lastAuthChangeUtc = DateTime.MinValue;
    private AuthToken? _session;

    public AuthCoordinator(
        HuggingFaceApiClient api,
        HuggingFaceAuthService auth,
        AuthTokenStore store,
        IAuthPrompt prompt)
    {
        _api = api;
        _auth = auth;
        _store = store;
        _prompt = prompt;
    }

    /// <summary>
    /// Restores the cached session so a later downloader 401 refreshes or
    /// re-prompts instead of deciding nobody is signed in.
    /// </summary>
    public void RestoreSavedSession()
    {
        var token = _store.Load();
        if (token == null)
            return;

        _session = token;
        _api.SetToken(token.AccessToken);
        LogService.Info("Auth: restored saved session for " + (token.UserName ?? "unknown user"));

        // Refresh proactively when the token expires within a day.
        if (token.IsExpiredOrSoon(TimeSpan.FromDays(1)) && !string.IsNullOrEmpty(token.RefreshToken))
        {
            // Refresh runs in the background under the same gate, so a download failing meanwhile
            // waits for it instead of prompting in parallel.
            _ = Task.Run(async () =>
            {
                await _gate.WaitAsync();
                try
                {
                    await TryRefreshAsync();
                }
                finally
                {
                    _gate.Release();
                }
            });
        }
    }

    /// <summary>
    /// true → retry the file; false → give up.
    /// </summary>
    public async Task<bool> HandleAsync(AuthRequest request)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var repoUrl = RepoUrlFromDownloadUrl(request.Item.DownloadUrl);

            // A missing token is handled as a sign-in case even when the answer was 403.
            if (request.StatusCode == HttpStatusCode.Unauthorized
                || string.IsNullOrEmpty(_api.Token))
            {
                // Another download got here first and the token is fresh.
                if (_lastAuthChangeUtc >= request.AttemptStartedUtc
                    && !string.IsNullOrEmpty(_api.Token))
                    return true;

                // A silent refresh is tried before showing the login window.
                if (_session?.RefreshToken != null && await TryRefreshAsync().ConfigureAwait(false))
                    return true;

                var token = await _prompt.LoginAsync(_auth, repoUrl).ConfigureAwait(false);
                // A cancelled login stops this file.
                if (token == null)
                    return false;

                ApplyToken(token);
                return true;
            }

            // 403: terms of service gate. Answered once per repository.
            if (_termsConfirmedUtc.TryGetValue(repoUrl, out var confirmedUtc)
                && confirmedUtc >= request.AttemptStartedUtc)
                return true;

            var accepted = await _prompt
                .AcceptTermsAsync(repoUrl, _session?.UserName)
                .ConfigureAwait(false);
            if (accepted)
                _termsConfirmedUtc[repoUrl] = DateTime.UtcNow;
            return accepted;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void ApplyToken(AuthToken token)
    {
        _session = token;
        _api.SetToken(token.AccessToken);
        // Persisted at once, so a refreshed token survives a restart.
        _store.Save(token);
        // The timestamp later callers compare with AttemptStartedUtc to skip redundant prompts.
        _lastAuthChangeUtc = DateTime.UtcNow;
        LogService.Info("Auth: signed in as " + (token.UserName ?? "unknown user"));
    }

    private async Task<bool> TryRefreshAsync()
    {
        if (_session == null)
            return false;

        try
        {
            var refreshed = await _auth.RefreshAsync(_session).ConfigureAwait(false);
            if (refreshed == null)
            {
                // The refresh token is no longer accepted; the caller prompts.
                LogService.Warn("Auth: session cannot be refreshed, sign-in required");
                return false;
            }
            ApplyToken(refreshed);
            return true;
        }
        catch (AuthFlowException ex)
        {
            LogService.Warn("Auth: refresh failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Collapses a file's resolve URL to its repository prefix, so terms are
    /// answered once per repository, never once per file.
    /// </summary>
    internal static string RepoUrlFromDownloadUrl(string downloadUrl)
    {
        var match = System.Text.RegularExpressions.Regex.Match(
            downloadUrl,
            @"^(https?://[^/]+/(?:(?:datasets|spaces)/)?[^/]+/[^/]+)/resolve/");
        return match.Success ? match.Groups[1].Value : downloadUrl;
    }
}
