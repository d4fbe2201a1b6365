namespace HuggingFaceDownloader.Models
{
    /// <summary>
    /// One file of a download run. A plain class: the download service writes its fields from
    /// worker threads, and the views poll them instead of listening for changes.
    /// </summary>
    public class DownloadItem
    {
        public string FileName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string DestinationPath { get; set; } = "";
        public string RootFolder { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string RepoType { get; set; } = "models";
        public long TotalSize { get; set; }
        public string? VerificationOid { get; set; }
        public DownloadStatus Status { get; set; }
        public long DownloadedBytes { get; set; }
        public double SpeedBytesPerSecond { get; set; }
        public TimeSpan EstimatedTimeRemaining { get; set; }
        public string? ErrorMessage { get; set; }
        public int RetryCount { get; set; }
        public int AttemptCount { get; set; }
        public int RowNumber { get; set; }
    }
}
