using System.IO;

namespace HuggingFaceDownloader.Services
{
    /// <summary>A transfer that ended short of its size; retryable, its part file is kept for resume.</summary>
    public sealed class IncompleteDownloadException(string message) : IOException(message);
}
