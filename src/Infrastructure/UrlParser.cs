/*
 * Parses a browser URL of a Hugging Face model repository into owner, repository and branch. Only
 * https huggingface.co addresses of the form owner/repo match, with an optional /tree/revision and
 * trailing slash. Query strings, fragments and deeper paths are rejected. Results always carry the
 * model type and no path.
 */
using System.Text.RegularExpressions;

namespace HuggingFaceDownloader.Infrastructure;

public class HuggingFaceUrlInfo
{
    public required string Owner { get; init; }
    public required string Repository { get; init; }
    public string Revision { get; init; } = "main";
    public string? Path { get; init; }
    public string RepoType { get; init; } = "models";
}

public static partial class UrlParser
{
    private const string DefaultRevision = "main";

    /// <summary>
    /// These are site sections in the first path segment, so an address like
    /// huggingface.co/datasets/x is not read as a repository owned by datasets.
    /// </summary>
    private static readonly HashSet<string> ReservedOwners = new(StringComparer.OrdinalIgnoreCase)
    {
        "models", "datasets", "spaces", "organizations", "collections", "front",
        "blog", "docs", "learn", "pricing", "solutions", "hosting", "tasks",
        "search", "settings", "login", "join", "new", "follow", "api", "terms",
        "privacy", "support", "security", "hardware"
    };

    [GeneratedRegex(@"^https://huggingface\.co/(?<owner>[^/?#]+)/(?<repo>[^/?#]+)(?:/tree/(?<rev>[^/?#]+))?/?$", RegexOptions.IgnoreCase)]
    private static partial Regex HfUrlRegex();

    /// <summary>
    /// Parses a Hugging Face repository URL, reserved namespaces excluded.
    /// </summary>
    public static HuggingFaceUrlInfo? Parse(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // Trimming lets pasted text with surrounding whitespace match the anchored pattern.
        url = url.Trim();
        var match = HfUrlRegex().Match(url);
        if (!match.Success)
            return null;

        var owner = match.Groups["owner"].Value;
        var repo = match.Groups["repo"].Value;

        // Dot segments would escape the destination folder.
        if (owner is "." or ".." || repo is "." or "..")
            return null;

        if (ReservedOwners.Contains(owner))
            return null;

        var revision = match.Groups["rev"].Success ? match.Groups["rev"].Value : DefaultRevision;

        return new HuggingFaceUrlInfo
        {
            Owner = owner,
            Repository = repo,
            Revision = revision,
            Path = null,
            RepoType = "models"
        };
    }
}
