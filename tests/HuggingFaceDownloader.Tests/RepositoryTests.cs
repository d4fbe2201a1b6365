using System.Security.Cryptography;
using HuggingFaceDownloader.Infrastructure;
using HuggingFaceDownloader.Services;

namespace HuggingFaceDownloader.Tests;

/// <summary>Job 2: loading a repository's files from its URL.</summary>
public class RepositoryTests
{
    [Fact]
    public async Task LoadsEveryFileOverSeveralPagesWithLfsSizeAndSha256()
    {
        // With three files and a page size of 2, the listing cannot fit on one page.
        await using var hub = await StandIn.StartAsync("--page-size", "2");
        hub.AddFile("alice/tiny/README.md", 10);
        hub.AddFile("alice/tiny/config.json", 20);
        var big = hub.AddFile("alice/tiny/weights/model.Q4.gguf", 1024 * 1024 + 5);
        using var api = hub.NewApi();

        var url = UrlParser.Parse("https://huggingface.co/alice/tiny/tree/main")!;
        var tree = await api.GetFullRepoTreeAsync(url.Owner, url.Repository, url.Revision, url.Path, url.RepoType, CancellationToken.None);

        Assert.Equal(["README.md", "config.json", "weights/model.Q4.gguf"],
            tree.Where(t => t.Type == "file").Select(t => t.Path).Order(StringComparer.Ordinal));
        Assert.Contains(tree, t => t.Type == "directory" && t.Path == "weights");
        var lfs = tree.Single(t => t.Path == "weights/model.Q4.gguf").Lfs!;
        // Convert.ToHexString returns upper-case hex, so the oid is upper-cased before comparing.
        Assert.Equal((big.LongLength, Convert.ToHexString(SHA256.HashData(big))), (lfs.Size, lfs.Oid.ToUpperInvariant()));
        Assert.Null(tree.Single(t => t.Path == "README.md").Lfs);
    }

    [Fact]
    public async Task NotFoundPrivateAndRateLimitRaiseTheirOwnExceptions()
    {
        await using var hub = await StandIn.StartAsync("--rate-limit", "2");
        hub.AddFile("alice/secret/.private", 1);
        hub.AddFile("alice/secret/a.bin", 1);
        using var api = hub.NewApi();

        Task Load(string repo) => api.GetFullRepoTreeAsync("alice", repo, "main", null, "models", CancellationToken.None);
        await Assert.ThrowsAsync<RepoNotFoundException>(() => Load("missing"));
        await Assert.ThrowsAsync<AccessDeniedException>(() => Load("secret"));
        // The first two calls use up the limit of 2, so this third call is rate-limited instead of
        // denied.
        await Assert.ThrowsAsync<RateLimitException>(() => Load("secret"));
    }
}
