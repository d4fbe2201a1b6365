// Stand-in for the Hugging Face Hub: the repository tree API and file downloads.
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Headers;

namespace HubStandIn;

public static class HubApi
{
    private const long LfsThreshold = 1024 * 1024;

    public static void Map(WebApplication app, HubState hub)
    {
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api") && hub.OverRateLimit())
                ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            else
                await next();
        });

        foreach (var kind in new[] { "models", "datasets" })
            app.MapGet($"/api/{kind}/{{owner}}/{{repo}}/tree/{{revision}}/{{**path}}",
                (HttpContext ctx, string owner, string repo, string? path, int? cursor) =>
                    Tree(ctx, hub, kind, owner, repo, path, cursor ?? 0));

        // The revision segment is ignored here, so every revision returns the files on disk, while
        // the Hub resolves the named branch, tag or commit.
        app.MapMethods("/{owner}/{repo}/resolve/{revision}/{**path}", ["GET", "HEAD"],
            (HttpContext ctx, string owner, string repo, string path) => Resolve(ctx, hub, "models", owner, repo, path));
        app.MapMethods("/datasets/{owner}/{repo}/resolve/{revision}/{**path}", ["GET", "HEAD"],
            (HttpContext ctx, string owner, string repo, string path) => Resolve(ctx, hub, "datasets", owner, repo, path));
    }

    /// <summary>Every file and folder under the path, a page at a time, chained by Link rel="next".</summary>
    private static IResult Tree(HttpContext ctx, HubState hub, string kind, string owner, string repo, string? path, int cursor)
    {
        var root = hub.RepoDir(kind, owner, repo);
        if (root == null)
            return Results.NotFound();
        if (File.Exists(Path.Combine(root, ".private")) && !hub.IsSignedIn(ctx.Request))
            return Results.Unauthorized();
        var start = Inside(root, path);
        if (start == null || !Directory.Exists(start))
            return Results.NotFound();

        // This listing is always recursive and ignores revision. The Hub lists only the top level
        // unless recursive=true, and it serves the named revision.
        var entries = new DirectoryInfo(start).EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
            .Select(info => (Info: info, Path: Path.GetRelativePath(root, info.FullName).Replace('\\', '/')))
            .Where(e => !e.Path.Split('/').Any(segment => segment.StartsWith('.')))
            .OrderBy(e => e.Path, StringComparer.Ordinal)
            .ToList();

        var next = cursor + hub.PageSize;
        if (next < entries.Count)
            ctx.Response.Headers.Link = $"<{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.Path.ToUriComponent()}?recursive=true&cursor={next}>; rel=\"next\"";
        return Results.Json(entries.Skip(cursor).Take(hub.PageSize).Select(e => e.Info is FileInfo file
            ? Entry(file, e.Path)
            : new { type = "directory", path = e.Path, size = 0L, oid = Hex(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(e.Path))), lfs = (object?)null }));
    }

    private static object Entry(FileInfo file, string path)
    {
        var bytes = File.ReadAllBytes(file.FullName);
        // The git blob id: SHA-1 of "blob <size>\0" and the bytes.
        var blobId = SHA1.HashData([.. System.Text.Encoding.ASCII.GetBytes($"blob {bytes.Length}\0"), .. bytes]);
        var lfs = bytes.Length >= LfsThreshold ? new { oid = Hex(SHA256.HashData(bytes)), size = file.Length } : null;
        return new { type = "file", path, size = file.Length, oid = Hex(blobId), lfs };
    }

    /// <summary>A file's bytes, with Range, optionally slowly.</summary>
    private static async Task Resolve(HttpContext ctx, HubState hub, string kind, string owner, string repo, string path)
    {
        var root = hub.RepoDir(kind, owner, repo);
        var file = root == null ? null : Inside(root, path);
        if (root == null || file == null || !File.Exists(file))
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        var gated = File.Exists(Path.Combine(root, ".gated"));
        if ((gated || File.Exists(Path.Combine(root, ".private"))) && !hub.IsSignedIn(ctx.Request))
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (gated && (!hub.AcceptedTerms.ContainsKey(SignIn.RepoKey(kind, owner, repo)) || !hub.MayReadGated(ctx.Request)))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var length = new FileInfo(file).Length;
        long from = 0, to = length - 1;
        var range = new RequestHeaders(ctx.Request.Headers).Range?.Ranges.FirstOrDefault();
        ctx.Response.Headers.AcceptRanges = "bytes";
        if (range != null)
        {
            (from, to) = range.From is { } f ? (f, Math.Min(range.To ?? length - 1, length - 1)) : (Math.Max(0, length - range.To!.Value), length - 1);
            if (from >= length || from > to)
            {
                ctx.Response.StatusCode = StatusCodes.Status416RangeNotSatisfiable;
                ctx.Response.Headers.ContentRange = $"bytes */{length}";
                return;
            }
            ctx.Response.StatusCode = StatusCodes.Status206PartialContent;
            ctx.Response.Headers.ContentRange = $"bytes {from}-{to}/{length}";
        }
        ctx.Response.ContentType = "application/octet-stream";
        ctx.Response.ContentLength = to - from + 1;
        if (HttpMethods.IsHead(ctx.Request.Method))
            return;

        await using var stream = File.OpenRead(file);
        stream.Seek(from, SeekOrigin.Begin);
        var chunk = hub.SlowBytesPerSecond > 0 ? Math.Max(1, hub.SlowBytesPerSecond / 10) : 64 * 1024;
        var buffer = new byte[chunk];
        for (var left = to - from + 1; left > 0;)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(chunk, left)), ctx.RequestAborted);
            await ctx.Response.Body.WriteAsync(buffer.AsMemory(0, read), ctx.RequestAborted);
            left -= read;
            if (hub.SlowBytesPerSecond > 0)
            {
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                await Task.Delay(100, ctx.RequestAborted);
            }
        }
    }

    /// <summary>The path under root, or null when it would leave it.</summary>
    private static string? Inside(string root, string? path)
    {
        var full = Path.GetFullPath(Path.Combine(root, path ?? ""));
        return full == root || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
}
