// Stand-in for the Hugging Face Hub: a small local server that answers the few API, download
// and sign-in calls the downloader makes, from real files in a folder. It is not the Hub.
//
//   dotnet run --project stubs/HubStandIn -- --urls http://127.0.0.1:5080 --repos <folder>
//
// Options: --repos <folder> (owner/repo/... are model repositories, datasets/owner/repo/...
// dataset ones), --page-size <n> tree entries a page (1000), --rate-limit <n> API calls a
// minute (none), --slow <bytes per second> for downloads (full speed), --user <name> the one
// user who signs in, --pasted-token <token> an access token accepted as if pasted,
// --token-lifetime <s> (3600), --code-lifetime <s> device codes (600).
using System.Collections.Concurrent;

namespace HubStandIn;

public static class Program
{
    public static void Main(string[] args) => HubServer.Build(args).Run();
}

public static class HubServer
{
    /// <summary>The whole stand-in, from command-line style options; the tests start the same.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var hub = new HubState(app.Configuration);
        HubApi.Map(app, hub);
        SignIn.Map(app, hub);
        return app;
    }
}

/// <summary>The options and the state shared by the stand-in's endpoints.</summary>
public sealed class HubState(IConfiguration config)
{
    public string Repos { get; } = Path.GetFullPath(config["repos"] ?? "repos");
    public int PageSize { get; } = config.GetValue("page-size", 1000);
    public int RateLimit { get; } = config.GetValue("rate-limit", 0);
    public int SlowBytesPerSecond { get; } = config.GetValue("slow", 0);
    public string User { get; } = config["user"] ?? "stand-in-user";
    public string? PastedToken { get; } = config["pasted-token"];
    public int TokenLifetime { get; } = config.GetValue("token-lifetime", 3600);
    public int CodeLifetime { get; } = config.GetValue("code-lifetime", 600);

    /// <summary>Access tokens issued, with their expiry and the scope they were granted.</summary>
    public ConcurrentDictionary<string, (DateTimeOffset Expires, string Scope)> AccessTokens { get; } = new();

    /// <summary>Gated repositories whose terms the user accepted.</summary>
    public ConcurrentDictionary<string, bool> AcceptedTerms { get; } = new();

    private readonly Queue<DateTimeOffset> _apiCalls = new();

    public bool IsSignedIn(HttpRequest request)
    {
        var token = BearerToken(request);
        return token == PastedToken && !string.IsNullOrEmpty(token)
               || token != null && AccessTokens.TryGetValue(token, out var issued) && issued.Expires > DateTimeOffset.UtcNow;
    }

    /// <summary>A pasted token reads everything; an issued one reads gated repos only with the gated-repos scope.</summary>
    public bool MayReadGated(HttpRequest request)
    {
        var token = BearerToken(request);
        return token != null && (token == PastedToken
               || AccessTokens.TryGetValue(token, out var issued) && issued.Scope.Split(' ').Contains("gated-repos"));
    }

    private static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : null;
    }

    /// <summary>Counts an API call; true when the calls of the last minute pass the limit.</summary>
    public bool OverRateLimit()
    {
        if (RateLimit <= 0)
            return false;
        lock (_apiCalls)
        {
            var now = DateTimeOffset.UtcNow;
            while (_apiCalls.Count > 0 && now - _apiCalls.Peek() > TimeSpan.FromMinutes(1))
                _apiCalls.Dequeue();
            _apiCalls.Enqueue(now);
            return _apiCalls.Count > RateLimit;
        }
    }

    /// <summary>The repository's folder, or null when there is none.</summary>
    public string? RepoDir(string kind, string owner, string repo)
    {
        if (owner is "." or ".." || repo is "." or "..")
            return null;
        var dir = kind == "datasets" ? Path.Combine(Repos, "datasets", owner, repo) : Path.Combine(Repos, owner, repo);
        return Directory.Exists(dir) ? dir : null;
    }
}
