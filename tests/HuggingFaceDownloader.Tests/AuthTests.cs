using HuggingFaceDownloader.Localization;
using HuggingFaceDownloader.Models;
using HuggingFaceDownloader.Services;

namespace HuggingFaceDownloader.Tests;

/// <summary>
/// Jobs 9 and 10: sign-in on a 401 and accepting a gated repo's terms on a 403, through
/// AuthCoordinator wired to DownloadService as MainViewModel.InitAuth wires them. The prompt
/// stands for the person at LoginWindow and AcceptTermsWindow and calls what they call.
/// </summary>
public class AuthTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for every test, so each test gets its own
    /// destination folder and token file, and a token saved by one test is not seen by another.
    /// </summary>
    private readonly string _destination = Directory.CreateTempSubdirectory("dest-").FullName;
    private readonly AuthTokenStore _store = new(Path.Combine(Directory.CreateTempSubdirectory().FullName, "auth.bin"), new ReversingProtector());
    /// <summary>
    /// Shared plain client standing in for the browser; HttpClient follows redirects by default,
    /// and both the sign-in and the terms steps below rely on that.
    /// </summary>
    private static readonly HttpClient Browser = new();

    private sealed class Prompt : IAuthPrompt
    {
        /// <summary>
        /// Returning null stands for a sign-in window closed without signing in, and false for
        /// terms declined.
        /// </summary>
        public Func<HuggingFaceAuthService, Task<AuthToken?>> Login = _ => Task.FromResult<AuthToken?>(null);
        public Func<string?, string?, Task<bool>> Terms = (_, _) => Task.FromResult(false);
        /// <summary>
        /// Bumped with Interlocked because downloads run two at a time here, so calls can come from
        /// different threads; the tests read them to show that several requests led to a single
        /// prompt.
        /// </summary>
        public int LoginCalls, TermsCalls;

        public Task<AuthToken?> LoginAsync(HuggingFaceAuthService auth, string? repoUrl)
        {
            Interlocked.Increment(ref LoginCalls);
            return Login(auth);
        }

        public Task<bool> AcceptTermsAsync(string? repoUrl, string? userName)
        {
            Interlocked.Increment(ref TermsCalls);
            return Terms(repoUrl, userName);
        }
    }

    /// <summary>LoginWindow's browser path: the browser follows the URL to the loopback callback.</summary>
    private static async Task<AuthToken?> BrowserLogin(HuggingFaceAuthService auth)
    {
        var token = await auth.LoginWithBrowserAsync(url => _ = Browser.GetAsync(url), CancellationToken.None);
        // The user name comes from whoami and is set on a copy made with `with`, as the login
        // window does before the session is kept.
        return token with { UserName = await auth.GetUserNameAsync(token.AccessToken) };
    }

    private async Task<(HuggingFaceApiClient Api, HuggingFaceAuthService Auth, DownloadService Service, AuthCoordinator Coordinator)> WireAsync(StandIn hub, Prompt prompt)
    {
        var api = hub.NewApi();
        var auth = hub.Create(() => new HuggingFaceAuthService());
        var service = new DownloadService(api, 2);
        var coordinator = new AuthCoordinator(api, auth, _store, prompt);
        // From here on the service hands its 401 and 403 responses to the coordinator.
        service.AuthRequiredHandler = coordinator.HandleAsync;
        // Runs after the handler is set and with _store already filled by the test; a saved token
        // close to expiry is refreshed here, which SavedSessionNearExpiryIsRefreshedAtStart
        // depends on.
        coordinator.RestoreSavedSession();
        return (api, auth, service, coordinator);
    }

    private async Task<List<DownloadItem>> GatedItemsAsync(StandIn hub, HuggingFaceApiClient api, string repo, params string[] files)
    {
        // A one-byte .gated file goes into the repo folder beside the 5000-byte payloads; items
        // are built only for the named files, not for .gated.
        hub.AddFile($"alice/{repo}/.gated", 1);
        foreach (var file in files)
            hub.AddFile($"alice/{repo}/{file}", 5000);
        return await StandIn.ItemsAsync(api, _destination, "alice", repo, files);
    }

    [Fact]
    public async Task BrowserSignInOn401CompletesTheFilesWithOnePromptAndKeepsTheToken()
    {
        await using var hub = await StandIn.StartAsync("--user", "alice");
        var prompt = new Prompt { Login = BrowserLogin };
        var (api, _, service, _) = await WireAsync(hub, prompt);
        var items = await GatedItemsAsync(hub, api, "gated", "a.bin", "b.bin");
        // Visiting the repository page accepts its terms up front, so the run meets only the
        // sign-in case and never needs the terms prompt.
        await Browser.GetAsync($"{hub.Url}/alice/gated");

        await service.DownloadAsync(items, CancellationToken.None);

        Assert.All(items, i => Assert.Equal(DownloadStatus.Completed, i.Status));
        // Both files hit the 401, yet the login prompt ran once.
        Assert.Equal(1, prompt.LoginCalls);
        var saved = _store.Load()!;
        // The token the API client now sends is the one saved, together with the name whoami gave.
        Assert.Equal((api.Token, "alice"), (saved.AccessToken, saved.UserName));
        Assert.True(saved.ExpiresAtUnix > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    [Fact]
    public async Task DeviceCodeIsGrantedWhenApprovedAndRefusedWhenDenied()
    {
        await using var hub = await StandIn.StartAsync("--user", "alice");
        using var auth = hub.Create(() => new HuggingFaceAuthService());

        var approved = await auth.RequestDeviceCodeAsync(CancellationToken.None);
        await Browser.GetAsync(approved.VerificationUriComplete);
        var token = await auth.PollForTokenAsync(approved, CancellationToken.None);
        Assert.Equal("alice", await auth.GetUserNameAsync(token.AccessToken));

        var denied = await auth.RequestDeviceCodeAsync(CancellationToken.None);
        // With deny=true the code becomes denied, and the token endpoint answers access_denied,
        // which PollForTokenAsync raises as AuthFailure.Denied.
        await Browser.GetAsync(denied.VerificationUriComplete + "&deny=true");
        var error = await Assert.ThrowsAsync<AuthFlowException>(() => auth.PollForTokenAsync(denied, CancellationToken.None));
        Assert.Equal(AuthFailure.Denied, error.Kind);
    }

    [Fact]
    public async Task PastedTokenIsCheckedByItsUserName()
    {
        await using var hub = await StandIn.StartAsync("--user", "alice", "--pasted-token", "hf_pasted");
        using var auth = hub.Create(() => new HuggingFaceAuthService());

        Assert.Equal("alice", await auth.GetUserNameAsync("hf_pasted"));
        Assert.Null(await auth.GetUserNameAsync("hf_wrong"));
    }

    [Fact]
    public async Task SavedSessionNearExpiryIsRefreshedAtStart()
    {
        await using var hub = await StandIn.StartAsync("--user", "alice");
        using var auth = hub.Create(() => new HuggingFaceAuthService());
        // ExpiresAtUnix is forced to 60 s ahead, so the saved session counts as near expiry when
        // the test wires up.
        var old = (await BrowserLogin(auth))! with { ExpiresAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60 };
        _store.Save(old);

        var (api, _, _, _) = await WireAsync(hub, new Prompt());

        // The refresh completes after WireAsync returns, so the test polls the store instead of
        // reading it at once.
        await StandIn.WaitUntil(() => _store.Load()!.AccessToken != old.AccessToken);
        var renewed = _store.Load()!;
        Assert.Equal((api.Token, "alice"), (renewed.AccessToken, renewed.UserName));
        Assert.NotEqual(old.RefreshToken, renewed.RefreshToken);
        Assert.Equal("alice", await auth.GetUserNameAsync(renewed.AccessToken));
    }

    [Fact]
    public async Task RefusedRefreshPromptsAndACancelledPromptEndsTheFileInError()
    {
        await using var hub = await StandIn.StartAsync();
        _store.Save(new AuthToken("hf_expired", "refresh_unknown", 0, "alice"));
        var prompt = new Prompt();
        var (api, _, service, _) = await WireAsync(hub, prompt);
        var items = await GatedItemsAsync(hub, api, "gated", "a.bin");

        await service.DownloadAsync(items, CancellationToken.None);

        // The default Prompt declines, so the single prompt after the refused refresh ends the
        // file with the 401 message.
        Assert.Equal(1, prompt.LoginCalls);
        Assert.Equal((DownloadStatus.Error, LocalizationService.Instance["Err.Auth401"]), (items[0].Status, items[0].ErrorMessage));
    }

    [Fact]
    public async Task TermsAcceptedOn403RetryTheFileAndRefusedTermsEndItInError()
    {
        // A browser sign-in's token, which reads a gated repo only with the gated-repos scope;
        // it outlives a day, so the start does not refresh it.
        await using var hub = await StandIn.StartAsync("--user", "alice", "--token-lifetime", "172800");
        using (var signIn = hub.Create(() => new HuggingFaceAuthService()))
            _store.Save((await BrowserLogin(signIn))!);
        var seen = new List<(string?, string?)>();
        var prompt = new Prompt();
        var (api, _, service, _) = await WireAsync(hub, prompt);
        // Two gated repos, so each one needs its own terms answer.
        var accepted = await GatedItemsAsync(hub, api, "gated", "a.bin");
        var refused = await GatedItemsAsync(hub, api, "other", "b.bin");

        prompt.Terms = async (repoUrl, user) =>
        {
            seen.Add((repoUrl, user));
            (await Browser.GetAsync(repoUrl)).EnsureSuccessStatusCode();
            return true;
        };
        await service.DownloadAsync(accepted, CancellationToken.None);
        Assert.Equal(DownloadStatus.Completed, accepted[0].Status);
        // The prompt ran once for this repo and got its page URL and the signed-in user's name.
        Assert.Equal([($"{hub.Url}/alice/gated", "alice")], seen);

        prompt.Terms = (_, _) => Task.FromResult(false);
        await service.DownloadAsync(refused, CancellationToken.None);
        Assert.Equal((DownloadStatus.Error, LocalizationService.Instance["Err.Forbidden403"]), (refused[0].Status, refused[0].ErrorMessage));
        // The token stayed valid, so no sign-in was asked; terms were asked once for each repo.
        Assert.Equal((0, 2), (prompt.LoginCalls, prompt.TermsCalls));
    }
}
