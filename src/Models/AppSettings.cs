namespace HuggingFaceDownloader.Models
{
    /// <summary>
    /// The contents of settings.json. The sign-in token is not kept here: it lives encrypted in
    /// the token store.
    /// </summary>
    public class AppSettings
    {
        public string Language { get; set; } = "en";
        public bool EnableLogging { get; set; }
        public bool IoThrottleEnabled { get; set; }
        public int DiskBusyTargetPercent { get; set; } = 100;
        public double MaxWriteRateMBps { get; set; }
        public int MaxConcurrentDownloads { get; set; } = 3;
        public string LastDestinationFolder { get; set; } = "";
    }
}
