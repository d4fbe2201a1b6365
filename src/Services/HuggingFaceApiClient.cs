using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HuggingFaceDownloader.Localization;

namespace HuggingFaceDownloader.Services
{
    /// <summary>
    /// Client of the Hub's API and file downloads. The endpoint comes from the HF_ENDPOINT
    /// environment variable, https://huggingface.co by default.
    /// </summary>
    public sealed partial class HuggingFaceApiClient : IDisposable
    {
        /// <summary>
        /// The endpoint is read once per client, so a later change to HF_ENDPOINT only affects new
        /// clients.
        /// </summary>
        private readonly string _endpoint = EndpointFromEnvironment();

        /// <summary>The client every request and download goes through; it sends the token as Bearer.</summary>
        public HttpClient HttpClient { get; }

        public string? Token { get; private set; }

        public HuggingFaceApiClient()
        {
            // The handler reads Token on every send, so SetToken takes effect without rebuilding
            // the client. Disposing HttpClient also disposes this handler.
            HttpClient = new HttpClient(new BearerHandler(this));
            HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("HuggingFaceDownloader/" + Infrastructure.AppInfo.Version);
        }

        internal static string EndpointFromEnvironment()
        {
            var endpoint = Environment.GetEnvironmentVariable("HF_ENDPOINT");
            return (string.IsNullOrWhiteSpace(endpoint) ? "https://huggingface.co" : endpoint.Trim()).TrimEnd('/');
        }

        /// <summary>Null or empty signs out.</summary>
        public void SetToken(string? token) => Token = string.IsNullOrEmpty(token) ? null : token;

        /// <summary>Opens a connection to the endpoint early; failures are ignored.</summary>
        public async Task WarmupAsync()
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, _endpoint + "/");
                using var _ = await HttpClient.SendAsync(request).ConfigureAwait(false);
            }
            catch
            {
                // only a head start; the first real request connects anyway
            }
        }

        public string GetDownloadUrl(string owner, string repo, string revision, string path, string repoType) =>
            $"{_endpoint}/{RepoPrefix(repoType)}{Escape(owner)}/{Escape(repo)}/resolve/{Escape(revision)}/{EscapePath(path)}";

        /// <summary>
        /// Every entry under the path, following the Link rel="next" pages to the last one.
        /// </summary>
        public async Task<List<HuggingFaceTreeItem>> GetFullRepoTreeAsync(
            string owner, string repo, string revision, string? path, string repoType, CancellationToken ct)
        {
            // Unlike RepoPrefix, repoType is used here as the plural API name and is not escaped.
            var url = $"{_endpoint}/api/{repoType}/{Escape(owner)}/{Escape(repo)}/tree/{Escape(revision)}"
                      + (string.IsNullOrEmpty(path) ? "" : "/" + EscapePath(path)) + "?recursive=true";
            var items = new List<HuggingFaceTreeItem>();
            // Every page is kept in memory until the last one. The next URL is taken from the
            // header as is.
            while (url != null)
            {
                using var response = await HttpClient.GetAsync(url, ct).ConfigureAwait(false);
                switch (response.StatusCode)
                {
                    // These statuses are mapped before EnsureSuccessStatusCode so that callers can
                    // tell them apart. Every other failure throws an HttpRequestException.
                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.Forbidden:
                        throw new AccessDeniedException(LocalizationService.Instance["Api.AccessDenied"]);
                    case HttpStatusCode.NotFound:
                        throw new RepoNotFoundException(LocalizationService.Instance.Format("Api.RepoNotFound", $"{owner}/{repo}"));
                    case HttpStatusCode.TooManyRequests:
                        throw new RateLimitException(LocalizationService.Instance["Api.RateLimit"]);
                }
                response.EnsureSuccessStatusCode();
                // A JSON null body adds no items.
                items.AddRange(await response.Content.ReadFromJsonAsync<List<HuggingFaceTreeItem>>(ct).ConfigureAwait(false) ?? []);
                url = NextPageUrl(response.Headers);
            }
            return items;
        }

        private static string? NextPageUrl(HttpResponseHeaders headers)
        {
            if (!headers.TryGetValues("Link", out var values))
                return null;
            // The regex skips other relations in a list, so '<a>; rel="prev", <b>; rel="next"'
            // gives b. With no next link, paging stops.
            var match = values.Select(v => NextLinkRegex().Match(v)).FirstOrDefault(m => m.Success);
            return match?.Groups[1].Value;
        }

        [GeneratedRegex(@"<([^>]+)>\s*;\s*rel=""?next""?")]
        private static partial Regex NextLinkRegex();

        private static string RepoPrefix(string repoType) => repoType is "datasets" or "spaces" ? repoType + "/" : "";

        private static string Escape(string segment) => Uri.EscapeDataString(segment);

        /// <summary>
        /// Each segment is escaped separately so that slashes stay separators, for example "dir/a
        /// b.txt" becomes "dir/a%20b.txt".
        /// </summary>
        private static string EscapePath(string path) => string.Join("/", path.Split('/').Select(Escape));

        public void Dispose() => HttpClient.Dispose();

        /// <summary>Adds the current token to every request.</summary>
        private sealed class BearerHandler(HuggingFaceApiClient owner) : DelegatingHandler(new HttpClientHandler())
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Without a token, no Authorization header is sent.
                if (owner.Token is { } token)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                return base.SendAsync(request, cancellationToken);
            }
        }
    }

    /// <summary>One entry of a repository tree.</summary>
    public class HuggingFaceTreeItem
    {
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("oid")] public string Oid { get; set; } = "";
        [JsonPropertyName("lfs")] public HuggingFaceLfsInfo? Lfs { get; set; }
    }

    /// <summary>The large-file part of a tree entry: its SHA-256 and real size.</summary>
    public class HuggingFaceLfsInfo
    {
        [JsonPropertyName("oid")] public string Oid { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
    }

    /// <summary>401 or 403 from the API.</summary>
    public sealed class AccessDeniedException(string message) : Exception(message);

    /// <summary>404 from the API.</summary>
    public sealed class RepoNotFoundException(string message) : Exception(message);

    /// <summary>429 from the API.</summary>
    public sealed class RateLimitException(string message) : Exception(message);
}
