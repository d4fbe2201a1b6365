namespace HuggingFaceDownloader.History.Models
{
    /// <summary>One completed file in history.json.</summary>
    public class DownloadHistoryItem
    {
        public string FileName { get; set; } = "";
        public string Repository { get; set; } = "";
        public string RepositoryUrl { get; set; } = "";
        public long FileSize { get; set; }
        /// <summary>
        /// System.Text.Json stores this as an ISO 8601 string, and the history window sorts by it.
        /// </summary>
        public DateTime DownloadedAt { get; set; }
    }
}
