/*
 * Lists the states a download can be in, from pending to paused.
 */
namespace HuggingFaceDownloader.Models
{
    public enum DownloadStatus
    {
        Pending,
        Downloading,
        Completed,
        Error,
        Cancelled,
        Paused
    }
}
