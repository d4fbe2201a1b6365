/*
 * Fetches one URL into a temp file and promotes it to the destination only when the byte count
 * matches the expected total. DownloadAsync gets the total from the constructor or from a HEAD
 * request. It then uses any existing temp file to decide whether to discard it, promote it at once
 * as complete, or resume it with a Range request. A resume the server does not honour restarts
 * from byte zero on a second attempt. Progress is reported roughly every 200 ms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace HuggingFaceDownloader.Services
{
    /// <summary>
    /// Minimal single-connection GET downloader that resumes an existing partial file.
    /// Writes to <c>destPath + ".download"</c> and moves over <c>destPath</c> on success.
    /// Uses a 64KiB buffer, the shared IO throttle, and honours cancellation.
    /// </summary>
    public sealed class SimpleDownloader : IDisposable
    {
        private const int BufferSize = 65536;

        private readonly HttpClient _http;
        private readonly string _url;
        private readonly string _destPath;
        private readonly string _tempPath;
        private readonly CancellationToken _ct;
        private readonly IProgress<DownloadProgress>? _progress;

        /// <summary>
        /// Held as a field rather than a local so that Dispose can close the temp file when
        /// DownloadAsync exits early through an exception or cancellation.
        /// </summary>
        private FileStream? _fs;

        /// <summary>
        /// 0 means the size is unknown, and the length checks below are skipped in that case.
        /// </summary>
        public long TotalBytes { get; private set; }
        public long ReceivedBytes { get; private set; }
        public bool IsCompleted { get; private set; }

        public SimpleDownloader(
            HttpClient http,
            string url,
            string destPath,
            CancellationToken ct,
            IProgress<DownloadProgress>? progress = null,
            long knownTotalBytes = 0)
        {
            _http = http;
            _url = url;
            _destPath = destPath;
            _tempPath = destPath + ".download";
            _ct = ct;
            _progress = progress;
            // A positive known size skips the HEAD request.
            TotalBytes = knownTotalBytes;
        }

        public async Task DownloadAsync()
        {
            // The null-forgiving operator assumes destPath includes a directory part.
            var tempDir = Path.GetDirectoryName(_tempPath)!;
            Directory.CreateDirectory(tempDir);

            // Get total size from HEAD if not provided
            if (TotalBytes <= 0)
            {
                using var headReq = new HttpRequestMessage(HttpMethod.Head, _url);
                using var headResp = await _http.SendAsync(headReq, _ct).ConfigureAwait(false);
                headResp.EnsureSuccessStatusCode();
                var cl = headResp.Content.Headers.ContentLength;
                // A HEAD response without Content-Length leaves TotalBytes at 0, which disables
                // the truncation check unless the GET later supplies a length.
                TotalBytes = cl ?? 0;
            }

            long startOffset = 0;
            if (File.Exists(_tempPath))
            {
                var existing = new FileInfo(_tempPath);
                // A temp file longer than the total cannot be a prefix of it, so it is discarded;
                // a file of exactly the total size is promoted without any transfer. Example: with
                // TotalBytes 1000 and a 400-byte temp file, startOffset becomes 400.
                if (TotalBytes > 0 && existing.Length > TotalBytes)
                {
                    File.Delete(_tempPath);
                }
                else if (TotalBytes > 0 && existing.Length == TotalBytes)
                {
                    ReceivedBytes = TotalBytes;
                    IsCompleted = true;
                    File.Move(_tempPath, _destPath, true);
                    return;
                }
                else if (existing.Length > 0)
                {
                    startOffset = existing.Length;
                }
            }

            // OpenOrCreate keeps the existing bytes for a resume; the position starts at 0 and
            // moves to the end only after a 206 is confirmed.
            _fs = new FileStream(_tempPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, BufferSize,
                                  FileOptions.WriteThrough | FileOptions.Asynchronous);

            // A second attempt happens only after a rejected resume, to restart from byte zero; a
            // normal transfer leaves the loop after the first attempt.
            const int maxAttempts = 2;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, _url);
                if (startOffset > 0)
                {
                    // Example: resuming at offset 400 of 1000 bytes requests bytes=400-999; with
                    // an unknown total the range is open-ended, bytes=400-.
                    req.Headers.Range = new RangeHeaderValue(startOffset, TotalBytes > 0 ? TotalBytes - 1 : null);
                }

                using var resp = await _http
                    .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, _ct)
                    .ConfigureAwait(false);

                // Range validation runs only on the first attempt, because the retry already
                // starts from zero.
                if (startOffset > 0 && attempt == 1)
                {
                    var invalidRange = resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable;
                    if (resp.StatusCode == HttpStatusCode.PartialContent)
                    {
                        // A 206 whose Content-Range doesn't start exactly where we resume leaves a
                        // gap/overlap in the file once we append; restart the request from byte 0.
                        var contentRange = resp.Content.Headers.ContentRange;
                        // The range is also rejected when the server reports a full length other
                        // than the expected total, because the resumed bytes would no longer line
                        // up with it.
                        if ((contentRange != null && contentRange.HasRange && contentRange.From != startOffset) ||
                            (contentRange != null && contentRange.HasLength && TotalBytes > 0 && contentRange.Length != TotalBytes))
                        {
                            invalidRange = true;
                        }
                    }

                    if (invalidRange)
                    {
                        // Truncating to zero and continuing makes the second attempt send a plain
                        // GET without Range.
                        resp.Dispose();
                        _fs.SetLength(0);
                        startOffset = 0;
                        ReceivedBytes = 0;
                        continue;
                    }
                }

                // Any other error status throws here and leaves the partial temp file in place.
                resp.EnsureSuccessStatusCode();

                if (startOffset > 0)
                {
                    // A 200 reply to a range request carries the whole body, so the partial data
                    // is truncated and the transfer restarts from 0 instead of appending a
                    // duplicate prefix.
                    if (resp.StatusCode == HttpStatusCode.PartialContent)
                    {
                        _fs.Seek(0, SeekOrigin.End);
                        ReceivedBytes = startOffset;
                    }
                    else
                    {
                        _fs.SetLength(0);
                        startOffset = 0;
                        ReceivedBytes = 0;
                    }
                }

                if (startOffset == 0)
                {
                    // A fresh transfer takes the GET's Content-Length over the HEAD value. On a
                    // 206 that header would count only the remaining bytes, hence the startOffset
                    // check.
                    var cl = resp.Content.Headers.ContentLength;
                    if (cl.HasValue)
                    {
                        TotalBytes = cl.Value;
                    }
                }

                await using var stream = await resp.Content
                    .ReadAsStreamAsync(_ct)
                    .ConfigureAwait(false);

                var buffer = new byte[BufferSize];
                var sw = Stopwatch.StartNew();
                // The rate is measured from the bytes held at this point, so bytes from a resume
                // do not inflate the first report.
                long lastReportBytes = ReceivedBytes;
                while (true)
                {
                    // A read of 0 marks the end of the stream.
                    var read = await stream.ReadAsync(buffer, _ct).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    // Share the app-wide IO budget with every other concurrent download.
                    await IoThrottle.Instance.WaitAsync(read, _ct).ConfigureAwait(false);
                    await _fs.WriteAsync(buffer.AsMemory(0, read), _ct).ConfigureAwait(false);
                    ReceivedBytes += read;

                    // About every 200 ms the loop lowers the IO priority and reports the rate.
                    // Example: 5,000,000 new bytes over 0.25 s gives 20,000,000 bytes per second.
                    if (sw.ElapsedMilliseconds >= 200)
                    {
                        IoThrottle.LowerIoPriority();

                        var bps = (ReceivedBytes - lastReportBytes) / sw.Elapsed.TotalSeconds;
                        lastReportBytes = ReceivedBytes;
                        sw.Restart();
                        _progress?.Report(new DownloadProgress
                        {
                            TotalBytes = TotalBytes,
                            ReceivedBytes = ReceivedBytes,
                            BytesPerSecond = bps
                        });
                    }
                }

                // The loop ends after one full read of the stream; only the continue above leads
                // to a second attempt.
                break;
            }

            // The file is flushed and closed before the check and the move, because it was opened
            // with FileShare.None.
            await _fs.FlushAsync(_ct).ConfigureAwait(false);
            _fs.Dispose();
            _fs = null;

            // A clean EOF short of the advertised length is a truncated transfer, not success.
            // Fail it so the next attempt *resumes* (the partial file stays) instead of promoting
            // a silently corrupt shard to the final path.
            if (TotalBytes > 0 && ReceivedBytes != TotalBytes)
            {
                throw new IncompleteDownloadException(
                    $"incomplete download: {ReceivedBytes} of {TotalBytes} bytes");
            }

            // The move overwrites any existing destination, and IsCompleted is set only after the
            // move succeeds.
            File.Move(_tempPath, _destPath, true);
            IsCompleted = true;
        }

        public void Dispose()
        {
            // Does nothing after a finished download because _fs is already null; otherwise it
            // closes the temp file that an exception left open.
            _fs?.Dispose();
            _fs = null;
        }
    }

    /// <summary>
    /// A snapshot passed to IProgress; BytesPerSecond is the rate over the last interval of about
    /// 200 ms.
    /// </summary>
    public sealed class DownloadProgress
    {
        public long TotalBytes { get; init; }
        public long ReceivedBytes { get; init; }
        public double BytesPerSecond { get; init; }
    }
}
