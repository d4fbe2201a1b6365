using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace HuggingFaceDownloader.Services
{
    /// <summary>
    /// One write budget shared by every download. When enabled with a positive MaxWriteRateMBps,
    /// all writes together are paced to MaxWriteRateMBps x DiskBusyTargetPercent / 100 MB/s: the
    /// disk's top write rate, and the share of it that downloads may keep busy.
    /// </summary>
    public sealed class IoThrottle
    {
        private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;

        [DllImport("kernel32.dll")] private static extern nint GetCurrentThread();
        [DllImport("kernel32.dll")] private static extern bool SetThreadPriority(nint hThread, int nPriority);

        public static IoThrottle Instance { get; } = new();

        private readonly object _sync = new();
        private double _bytesPerSecond;
        // Stopwatch time, in seconds, at which the budget is free again.
        private double _nextFreeSeconds;

        public void Configure(bool enabled, int diskBusyTargetPercent, double maxWriteRateMBps)
        {
            lock (_sync)
            {
                _bytesPerSecond = enabled && maxWriteRateMBps > 0 && diskBusyTargetPercent > 0
                    ? maxWriteRateMBps * 1024 * 1024 * Math.Min(diskBusyTargetPercent, 100) / 100.0
                    : 0;
                _nextFreeSeconds = 0;
            }
        }

        /// <summary>
        /// Reserves the time a write of this size takes in the shared budget and waits until that
        /// time has passed; returns at once when the throttle is off.
        /// </summary>
        public Task WaitAsync(int bytes, CancellationToken ct)
        {
            double delaySeconds;
            lock (_sync)
            {
                if (_bytesPerSecond <= 0)
                    return Task.CompletedTask;
                var now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
                _nextFreeSeconds = Math.Max(_nextFreeSeconds, now) + bytes / _bytesPerSecond;
                delaySeconds = _nextFreeSeconds - now;
            }
            return Task.Delay(TimeSpan.FromSeconds(delaySeconds), ct);
        }

        /// <summary>Moves the calling thread to background I/O priority on Windows; elsewhere it does nothing.</summary>
        public static void LowerIoPriority()
        {
            if (OperatingSystem.IsWindows())
                SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN);
        }
    }
}
