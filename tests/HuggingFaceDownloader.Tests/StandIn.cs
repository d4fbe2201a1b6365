using HubStandIn;
using HuggingFaceDownloader.Models;
using HuggingFaceDownloader.Services;
using Microsoft.AspNetCore.Builder;

namespace HuggingFaceDownloader.Tests;

/// <summary>
/// The Hub stand-in from stubs/, started in-process on a free 127.0.0.1 port over a fresh
/// repository folder, and the program's clients pointed at it through HF_ENDPOINT.
/// </summary>
internal sealed class StandIn : IAsyncDisposable
{
    // HF_ENDPOINT is process-wide and read when a client is created, so creation is serialized.
    private static readonly object EndpointLock = new();
    private readonly WebApplication _app;

    public string Url { get; }
    public string Repos { get; }

    private StandIn(WebApplication app, string url, string repos) => (_app, Url, Repos) = (app, url, repos);

    public static async Task<StandIn> StartAsync(params string[] options)
    {
        var repos = Directory.CreateTempSubdirectory("hub-").FullName;
        var app = HubServer.Build(["--urls", "http://127.0.0.1:0", "--repos", repos, .. options]);
        await app.StartAsync();
        return new StandIn(app, app.Urls.First(), repos);
    }

    /// <summary>Writes a file of random bytes into a repository folder ("owner/repo/path").</summary>
    public byte[] AddFile(string repoPath, int size)
    {
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        AddFile(repoPath, bytes);
        return bytes;
    }

    public void AddFile(string repoPath, byte[] bytes)
    {
        var path = Path.Combine(Repos, repoPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    public T Create<T>(Func<T> create)
    {
        lock (EndpointLock)
        {
            Environment.SetEnvironmentVariable("HF_ENDPOINT", Url);
            return create();
        }
    }

    public HuggingFaceApiClient NewApi() => Create(() => new HuggingFaceApiClient());

    /// <summary>
    /// Download items of a repository's files, made as MainViewModel.StartDownloadAsync makes
    /// them from the loaded tree: destination/owner/path, the resolve URL, size and SHA-256.
    /// </summary>
    public static async Task<List<DownloadItem>> ItemsAsync(HuggingFaceApiClient api, string destination, string owner, string repo, params string[] paths)
    {
        var tree = await api.GetFullRepoTreeAsync(owner, repo, "main", null, "models", CancellationToken.None);
        return paths.Select(p => tree.Single(f => f.Path == p)).Select(f => new DownloadItem
        {
            FileName = Path.GetFileName(f.Path),
            FilePath = f.Path,
            DestinationPath = Path.GetFullPath(Path.Combine(destination, owner, f.Path)),
            RootFolder = Path.GetFullPath(destination),
            DownloadUrl = api.GetDownloadUrl(owner, repo, "main", f.Path, "models"),
            RepoType = "models",
            TotalSize = f.Lfs?.Size > 0 ? f.Lfs.Size : f.Size,
            VerificationOid = f.Lfs?.Oid,
            Status = DownloadStatus.Pending,
        }).ToList();
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        try { Directory.Delete(Repos, true); } catch (IOException) { }
    }
}
