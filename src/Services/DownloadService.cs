/*
 * Runs a download queue for files with a concurrency limit of one to three. Enqueue accepts items
 * whose destination path is not already tracked, and StartNextDownloads dequeues them under _sync
 * and launches RunItemAsync for each one. RunItemAsync registers a per-item cancellation source
 * and drives DownloadItemAsync, which loops over pauses, auth prompts and retries around
 * DownloadSingleFileAsync; each transfer attempt writes to a ".download" part file and is checked
 * by size or SHA-256. Pausing cancels a per-attempt gate token and sets a flag that the loop
 * polls, while a real cancel goes through the per-item token. A 2-second timer watchdog pauses
 * stalled parallel transfers and resumes them later, and all events go through SafeRaise so an
 * exception in a handler is only logged.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using HuggingFaceDownloader.Infrastructure;
using HuggingFaceDownloader.Localization;
using HuggingFaceDownloader.Models;

namespace HuggingFaceDownloader.Services;

/// <summary>
/// Owns the watchdog timer and the per-item token sources. Dispose cancels every active item and
/// empties the queue.
/// </summary>
public class DownloadService : IDisposable
{
    /// <summary>
    /// The queue order is the launch order. Reordering and removal rebuild the whole queue while
    /// holding _sync, and StartNextDownloads dequeues under the same lock, so no item is launched
    /// in the middle of a rebuild.
    /// </summary>
    private readonly ConcurrentQueue<DownloadItem> _queue = new();
    /// <summary>
    /// Guards queue rebuilds and dequeues, _running, _cancelled, _maxConcurrent, and the insert and
    /// remove on _itemCtsMap.
    /// </summary>
    private readonly object _sync = new();
    private readonly HuggingFaceApiClient _api;
    /// <summary>
    /// Set by CancelAll and Dispose and cleared by Enqueue. While it is true, StartNextDownloads
    /// launches nothing and RunItemAsync drops any item that has not yet registered its token
    /// source.
    /// </summary>
    private bool _cancelled;
    /// <summary>
    /// Always within 1..3, because both the constructor and SetMaxConcurrent clamp the value.
    /// </summary>
    private int _maxConcurrent;
    /// <summary>
    /// Counts items that have been dequeued but whose RunItemAsync has not finished, including
    /// items that have not yet registered a token source. It is incremented only in
    /// StartNextDownloads and decremented exactly once per item in RunItemAsync.
    /// </summary>
    private int _running;
    /// <summary>
    /// Mirrors the queue's length and total size so the properties can read them without the lock.
    /// Every enqueue, dequeue and removal updates both with Interlocked, and CancelAll resets them
    /// to zero.
    /// </summary>
    private int _queueCount;
    private long _queueTotalSize;

    /// <summary>
    /// Raised at most once every 300 ms per attempt from the progress callback, plus once for each
    /// item the watchdog pauses, which happens on the timer thread.
    /// </summary>
    public event Action<DownloadItem>? ItemProgressChanged;
    public event Action<DownloadItem>? ItemCompleted;
    public event Action<DownloadItem, string>? ItemError;
    public event Action? AllCompleted;
    public event Action? DownloadCancelled;
    public event Action? QueueChanged;
    public event Action? ActiveDownloadsChanged;

    // Per-item linked CTS for individual cancel
    private readonly ConcurrentDictionary<DownloadItem, CancellationTokenSource> _itemCtsMap = new();
    // Per-item gate CTS for pause/resume (decoupled from disposal CTS to avoid lifecycle races)
    private readonly ConcurrentDictionary<DownloadItem, CancellationTokenSource> _itemGateMap = new();
    // Per-item pause state (set by PauseAll, honored when the gate is awaited)
    private readonly ConcurrentDictionary<DownloadItem, bool> _itemPausedMap = new();
    /// <summary>
    /// Marks pauses requested through PauseItem or PauseAll, so the watchdog never pauses these
    /// items again and never resumes them.
    /// </summary>
    private readonly ConcurrentDictionary<DownloadItem, byte> _userPausedItems = new();
    // Track active download tasks so WaitForActiveDownloadsAsync can await their settlement
    private readonly ConcurrentDictionary<DownloadItem, Task> _activeTasks = new();
    /// <summary>
    /// Holds the destination paths that are queued or running, so Enqueue drops duplicates. A path
    /// is released when its item is removed, cancelled or finished.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _trackedPaths = new();

    // Watchdog
    private Timer? _watchdog;
    /// <summary>
    /// Holds the byte count seen at the last watchdog tick and the number of consecutive ticks
    /// without growth, both keyed by item.
    /// </summary>
    private readonly ConcurrentDictionary<DownloadItem, long> _watchdogItemLastBytes = new();
    private readonly ConcurrentDictionary<DownloadItem, int> _watchdogItemStallTicks = new();
    /// <summary>
    /// These flags are volatile because the timer thread reads them while other threads write them.
    /// </summary>
    private volatile bool _watchdogStopped;
    private volatile bool _pausedAll;
    private volatile bool _disposed;

    // Counts watchdog ticks since the watchdog paused stalled items.
    private int _watchdogResumeCount;
    /// <summary>
    /// True during the recovery phase, when WatchdogTick only counts ticks toward resuming the
    /// paused items instead of looking for new stalls.
    /// </summary>
    private bool _watchdogPaused;
    /// <summary>
    /// Holds the items paused by the watchdog, so WatchdogResume undoes only those pauses.
    /// </summary>
    private readonly ConcurrentDictionary<DownloadItem, byte> _watchdogPausedItems = new();

    /// <summary>
    /// Called when an attempt fails with 401 or 403, at most twice per DownloadItemAsync run. If it
    /// returns true, the item retries at once, with no backoff and without using up the retry
    /// budget.
    /// </summary>
    public Func<AuthRequest, Task<bool>>? AuthRequiredHandler { get; set; }

    /// <summary>
    /// The value is clamped, so 5 becomes 3 and 0 becomes 1.
    /// </summary>
    public DownloadService(HuggingFaceApiClient api, int maxConcurrent = 3) =>
        (_api, _maxConcurrent) = (api, Math.Clamp(maxConcurrent, 1, 3));

    /// <summary>
    /// Both properties read the Interlocked-maintained mirrors without taking the lock, so a reader
    /// may see a value from just before or just after a concurrent change.
    /// </summary>
    public int QueueCount => _queueCount;
    public long QueueTotalSize => _queueTotalSize;

    /// <summary>
    /// Takes the snapshot under _sync so it never sees a queue that a Move or Remove call is
    /// halfway through rebuilding.
    /// </summary>
    public List<DownloadItem> GetQueueItems()
    {
        lock (_sync)
        {
            return _queue.ToList();
        }
    }

    /// <summary>
    /// Swaps the item with the one ahead of it. For example, moving C in [A, B, C] gives [A, C, B].
    /// Returns false when the item is already first or is not queued; Array.IndexOf finds it
    /// through the item's Equals.
    /// </summary>
    public bool MoveQueueItemUp(DownloadItem item)
    {
        lock (_sync)
        {
            var arr = new Queue<DownloadItem>(_queue).ToArray();
            var idx = Array.IndexOf(arr, item);
            if (idx <= 0) return false;
            (arr[idx - 1], arr[idx]) = (arr[idx], arr[idx - 1]);
            // The rebuild uses Clear and then Enqueue because a ConcurrentQueue cannot be edited
            // in place.
            _queue.Clear();
            foreach (var i in arr) _queue.Enqueue(i);
        }
        // QueueChanged is raised outside the lock so a handler that calls back into the service
        // cannot deadlock.
        SafeRaise(() => QueueChanged?.Invoke());
        return true;
    }

    /// <summary>
    /// Swaps the item with the one behind it. Returns false when the item is absent (index -1) or
    /// already last.
    /// </summary>
    public bool MoveQueueItemDown(DownloadItem item)
    {
        lock (_sync)
        {
            var arr = new Queue<DownloadItem>(_queue).ToArray();
            var idx = Array.IndexOf(arr, item);
            if (idx < 0 || idx >= arr.Length - 1) return false;
            (arr[idx], arr[idx + 1]) = (arr[idx + 1], arr[idx]);
            _queue.Clear();
            foreach (var i in arr) _queue.Enqueue(i);
        }
        SafeRaise(() => QueueChanged?.Invoke());
        return true;
    }

    /// <summary>
    /// Removes only the first entry that is the same reference as item, and adjusts the counters
    /// and releases the path only when that happens. Running items are not in the queue; those are
    /// stopped through CancelItem.
    /// </summary>
    public bool RemoveFromQueue(DownloadItem item)
    {
        bool removed;
        lock (_sync)
        {
            var items = _queue.ToArray();
            _queue.Clear();
            removed = false;
            foreach (var i in items)
            {
                // Every other entry, and any later duplicate reference, is re-enqueued in its
                // original order.
                if (!ReferenceEquals(i, item) || removed) { _queue.Enqueue(i); continue; }
                removed = true;
            }
            if (removed)
            {
                Interlocked.Decrement(ref _queueCount);
                Interlocked.Add(ref _queueTotalSize, -item.TotalSize);
                _trackedPaths.TryRemove(item.DestinationPath, out _);
            }
        }
        if (removed) SafeRaise(() => QueueChanged?.Invoke());
        return removed;
    }

    /// <summary>
    /// Drains the queue one item at a time so each item's size and tracked path are released.
    /// QueueChanged is raised even when the queue was already empty.
    /// </summary>
    public void ClearQueue()
    {
        lock (_sync)
        {
            while (_queue.TryDequeue(out var item))
            {
                Interlocked.Decrement(ref _queueCount);
                Interlocked.Add(ref _queueTotalSize, -item.TotalSize);
                _trackedPaths.TryRemove(item.DestinationPath, out _);
            }
        }
        SafeRaise(() => QueueChanged?.Invoke());
    }

    /// <summary>
    /// Raising the limit starts queued items at once. Lowering it stops nothing; running items are
    /// simply not replaced until _running drops below the new limit.
    /// </summary>
    public void SetMaxConcurrent(int value)
    {
        lock (_sync)
        {
            _maxConcurrent = Math.Clamp(value, 1, 3);
        }
        StartNextDownloads();
    }

    /// <summary>
    /// Returns how many items were accepted and the sum of their TotalSize. An item is skipped when
    /// its path is already queued, already running, or repeated earlier in the same list. After
    /// disposal it returns (0, 0) and raises nothing. StartNextDownloads and StartWatchdog run on
    /// every call, even when nothing was added.
    /// </summary>
    public (int Queued, long AddedSize) Enqueue(List<DownloadItem> items)
    {
        if (_disposed) return (0, 0L);
        var queued = 0;
        var addedSize = 0L;
        lock (_sync)
        {
            // New session: DownloadAsync may run again after a previous cancel, and every worker
            // must start un-cancelled so work can resume.
            _cancelled = false;
            // _pausedAll is cleared only when no item is active. Adding items while a paused
            // session still has running items keeps the pause, and StartNextDownloads holds the
            // new items back.
            if (_itemCtsMap.Count == 0)
                _pausedAll = false;
            foreach (var item in items)
            {
                if (!_trackedPaths.TryAdd(item.DestinationPath, 0))
                    continue;

                _queue.Enqueue(item);
                queued++;
                addedSize += item.TotalSize;
                Interlocked.Increment(ref _queueCount);
                Interlocked.Add(ref _queueTotalSize, item.TotalSize);
            }
        }
        if (queued > 0) SafeRaise(() => QueueChanged?.Invoke());
        StartNextDownloads();
        StartWatchdog();
        return (queued, addedSize);
    }

    /// <summary>
    /// Completes when AllCompleted fires and throws a cancellation exception when DownloadCancelled
    /// fires. Both are service-wide events, so an item from another session can end this call too.
    /// Cancelling ct calls CancelAll, which raises DownloadCancelled.
    /// </summary>
    public async Task DownloadAsync(List<DownloadItem> items, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from running inline on the
        // thread that raises the event.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Disposed by whichever handler fires first, so a later cancellation of ct no longer
        // reaches CancelAll.
        var reg = ct.Register(() => CancelAll());

        Action? onAll = null;
        Action? onCancel = null;

        // Each handler detaches both handlers before settling the task, so only the first event
        // counts. The Try setters also ignore any second completion.
        onAll = () =>
        {
            AllCompleted -= onAll!;
            DownloadCancelled -= onCancel!;
            reg.Dispose();
            tcs.TrySetResult();
        };

        onCancel = () =>
        {
            AllCompleted -= onAll!;
            DownloadCancelled -= onCancel!;
            reg.Dispose();
            tcs.TrySetCanceled();
        };

        // The handlers are attached before Enqueue, so an AllCompleted raised by an item that
        // finishes very quickly is not missed.
        AllCompleted += onAll;
        DownloadCancelled += onCancel;

        // With nothing queued and nothing running no event follows, so the call ends here:
        // cancelled after disposal, else completed.
        if (Enqueue(items).Queued == 0)
        {
            bool idle;
            lock (_sync)
            {
                // When nothing new was queued because every path is already running, idle is
                // false, and the call waits for those items to raise AllCompleted.
                idle = _running == 0 && _queue.IsEmpty;
            }
            if (_disposed) onCancel();
            else if (idle) onAll();
        }
        await tcs.Task;
    }

    /// <summary>
    /// Sets the pause flag and cancels the current attempt's gate. The attempt then ends as
    /// Cancelled, and DownloadItemAsync sees the flag and goes back to polling while keeping the
    /// .download part. With no attempt in flight, the flag stops the next attempt from starting.
    /// RunItemAsync resets the flag to false when it registers an item, so the pause does not carry
    /// over to a queued item.
    /// </summary>
    public void PauseItem(DownloadItem item)
    {
        _userPausedItems[item] = 0;
        _itemPausedMap[item] = true;
        item.SpeedBytesPerSecond = 0;
        item.EstimatedTimeRemaining = TimeSpan.Zero;
        if (_itemGateMap.TryGetValue(item, out var cts))
        {
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// No token is signalled. The 150 ms polling loop in DownloadItemAsync sees the cleared flag
    /// within one delay and starts a new attempt from the part file.
    /// </summary>
    public void ResumeItem(DownloadItem item)
    {
        _userPausedItems.TryRemove(item, out _);
        _itemPausedMap[item] = false;

        SafeRaise(() => ActiveDownloadsChanged?.Invoke());
    }

    public bool IsItemPaused(DownloadItem item) =>
        _itemPausedMap.TryGetValue(item, out var paused) && paused;

    /// <summary>
    /// Outcome of one transfer attempt. Only Failed carries an exception, which DownloadItemAsync
    /// classifies.
    /// </summary>
    private enum Outcome { Completed, Cancelled, Failed }
    private readonly record struct Attempt(Outcome Outcome, Exception? Error = null);

    /// <summary>
    /// Affects only items that have registered a token source in RunItemAsync; for any other item
    /// it does nothing. Queued items are removed with RemoveFromQueue.
    /// </summary>
    public void CancelItem(DownloadItem item)
    {
        if (_itemCtsMap.TryGetValue(item, out var cts))
            CancelAndWake(item, cts);
    }

    /// <summary>
    /// Stops the watchdog first so a tick cannot pause items in the middle of a cancel. Active
    /// items are cancelled and woken. Queued items are dropped without any per-item event or status
    /// change, and all paths are released. DownloadCancelled is raised before QueueChanged.
    /// </summary>
    public void CancelAll()
    {
        StopWatchdog();
        lock (_sync)
        {
            _cancelled = true;
            _pausedAll = false;
            foreach (var (item, cts) in _itemCtsMap)
                CancelAndWake(item, cts);
            while (_queue.TryDequeue(out _)) { }
            _trackedPaths.Clear();
        }
        Interlocked.Exchange(ref _queueCount, 0);
        Interlocked.Exchange(ref _queueTotalSize, 0L);
        SafeRaise(() => DownloadCancelled?.Invoke());
        SafeRaise(() => QueueChanged?.Invoke());
    }

    /// <summary>
    /// Marks an item cancelled, tears down its streams, and unpauses its gate CTS so a task
    /// parked on the pause gate wakes instead of waiting forever. RunItemAsync then
    /// removes the item from _itemCtsMap and the _activeTasks settlement bookkeeping.
    /// </summary>
    private void CancelAndWake(DownloadItem item, CancellationTokenSource cts)
    {
        _userPausedItems.TryRemove(item, out _);
        _itemPausedMap[item] = false;
        item.Status = DownloadStatus.Cancelled;
        // Releasing the path right away lets the same file be enqueued again before the cancelled
        // task has finished unwinding.
        _trackedPaths.TryRemove(item.DestinationPath, out _);
        // Run the CTS callbacks off the caller thread so the gate's cancellation callback
        // (self-continuation) never re-enters this lock-holding path.
        _ = Task.Run(() =>
        {
            try
            {
                // The pause flag was set to false above, so even if DownloadItemAsync sees the
                // ended attempt before cts is cancelled, it takes the cancel branch and deletes
                // the part instead of looping as paused.
                if (_itemGateMap.TryGetValue(item, out var gate))
                    gate.Cancel();
            }
            catch (ObjectDisposedException) { }
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
        });
    }

    /// <summary>
    /// Setting _pausedAll stops new launches and makes watchdog ticks return early. Each active
    /// item that is not already paused is marked as a user pause and has its gate cancelled. Items
    /// the watchdog already paused are skipped, so they are not added to _userPausedItems.
    /// </summary>
    public void PauseAll()
    {
        _pausedAll = true;
        foreach (var (item, paused) in _itemPausedMap)
        {
            if (paused) continue;
            _userPausedItems[item] = 0;
            _itemPausedMap[item] = true;
            item.SpeedBytesPerSecond = 0;
            item.EstimatedTimeRemaining = TimeSpan.Zero;
            if (_itemGateMap.TryGetValue(item, out var cts))
            {
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
            }
        }
    }

    // ==================== WATCHDOG ====================

    private void StartWatchdog()
    {
        // Restarting resets all stall counters and watchdog pauses, so leftovers from an earlier
        // session cannot trigger a resume or a pause. Transfers the watchdog paused are resumed
        // first, unless everything is paused, or they would stay paused.
        _watchdogStopped = false;
        _watchdogItemLastBytes.Clear();
        foreach (var key in _watchdogItemStallTicks.Keys)
            _watchdogItemStallTicks.TryRemove(key, out _);
        _watchdogResumeCount = 0;
        _watchdogPaused = false;
        if (!_pausedAll) WatchdogResume();
        foreach (var key in _watchdogPausedItems.Keys)
            _watchdogPausedItems.TryRemove(key, out _);
        _watchdog?.Dispose();
        // The first tick comes 2 s after the start and then every 2 s. Any earlier timer is
        // disposed first so two timers never run at once.
        _watchdog = new Timer(_ => WatchdogTick(), null, 2000, 2000);
    }

    private void StopWatchdog()
    {
        // The flag is set before disposal, so a callback already queued at that moment returns at
        // its first check.
        _watchdogStopped = true;
        _watchdog?.Dispose();
        _watchdog = null;
    }

    /// <summary>
    /// Runs in one of two phases. In recovery, it counts ticks and resumes the watchdog-paused
    /// items. In detection, it flags items whose byte count did not move and pauses them. Nothing
    /// runs after a cancel or during PauseAll.
    /// </summary>
    private void WatchdogTick()
    {
        try
        {
            if (_watchdogStopped || _cancelled || _pausedAll) return;

            // ---- RECOVERY PHASE: if we previously paused items, resume them after a fixed delay ----
            if (_watchdogPaused)
            {
                _watchdogResumeCount++;
                // Five ticks at 2 s each make about 10 s of pause before resuming.
                if (_watchdogResumeCount >= 5) // ~10 seconds
                {
                    _watchdogPaused = false;
                    _watchdogResumeCount = 0;
                    LogService.Info("[WATCHDOG] Downloads recovered — resuming stalled transfers");
                    WatchdogResume();
                }
                return;
            }

            // ---- DETECTION PHASE: find stalled items (only if > 1 parallel download) ----
            if (_running <= 1) return;

            var stalledItems = new List<DownloadItem>();
            foreach (var (item, _) in _itemCtsMap)
            {
                if (IsItemPaused(item)) continue;
                var currentBytes = item.DownloadedBytes;
                // An item seen for the first time compares against its own count, so that first
                // tick already counts as a stall. A transfer with no growth is flagged on its
                // third tick, about 4 s after it was first seen.
                var lastBytes = _watchdogItemLastBytes.TryGetValue(item, out var prev)
                                    ? prev
                                    : currentBytes;
                _watchdogItemLastBytes[item] = currentBytes;

                if (currentBytes == lastBytes)
                {
                    // AddOrUpdate returns the updated count, so the third tick without growth in a
                    // row adds the item.
                    if (_watchdogItemStallTicks.AddOrUpdate(item, 1, (_, v) => v + 1) >= 3)
                        stalledItems.Add(item);
                }
                else
                {
                    // Any growth resets the run of stall ticks to zero.
                    _watchdogItemStallTicks[item] = 0;
                }
            }

            if (stalledItems.Count > 0)
            {
                LogService.Warn($"[WATCHDOG] {stalledItems.Count} streams stalled — pausing them 10s to let disk/network recover");
                WatchdogPause(stalledItems);
            }
        }
        catch { }
    }

    /// <summary>
    /// Uses the same flag-and-gate mechanism as PauseItem but leaves _userPausedItems alone, so
    /// WatchdogResume can undo the pause. The recovery phase starts even if every item was skipped.
    /// </summary>
    private void WatchdogPause(List<DownloadItem> items)
    {
        foreach (var item in items)
        {
            // Don't pause items already user-paused or already in-pause
            if (_userPausedItems.ContainsKey(item) || IsItemPaused(item)) continue;

            // Recording the item here is what lets WatchdogResume later clear only the pauses the
            // watchdog made.
            _watchdogPausedItems[item] = 0;
            // The stall count starts afresh, so a resumed transfer is given three ticks again.
            _watchdogItemStallTicks.TryRemove(item, out _);
            _itemPausedMap[item] = true;
            item.SpeedBytesPerSecond = 0;
            item.EstimatedTimeRemaining = TimeSpan.Zero;
            if (_itemGateMap.TryGetValue(item, out var cts))
            {
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
            }
            SafeRaise(() => ItemProgressChanged?.Invoke(item));
        }
        _watchdogPaused = true;
        _watchdogResumeCount = 0;
    }

    /// <summary>
    /// Clearing the flag is enough, because the polling loop in DownloadItemAsync starts a new
    /// attempt. Items that finished meanwhile, or were paused by the user in between, are left
    /// alone. The set is emptied either way.
    /// </summary>
    private void WatchdogResume()
    {
        // Un-pause only items that the watchdog stalled (not user-paused).
        foreach (var item in _watchdogPausedItems.Keys)
        {
            if (!_itemCtsMap.ContainsKey(item) || _userPausedItems.ContainsKey(item))
                continue;
            _itemPausedMap[item] = false;
        }
        foreach (var item in _watchdogPausedItems.Keys)
            _watchdogPausedItems.TryRemove(item, out _);
    }

    /// <summary>
    /// Clears every kind of pause, including user pauses, then calls StartNextDownloads to launch
    /// queued items that _pausedAll held back. Active items resume through the polling loop.
    /// </summary>
    public void ResumeAll()
    {
        _pausedAll = false;
        _watchdogPaused = false;
        _watchdogResumeCount = 0;
        foreach (var item in _watchdogPausedItems.Keys)
            _watchdogPausedItems.TryRemove(item, out _);
        foreach (var item in _userPausedItems.Keys)
            _userPausedItems.TryRemove(item, out _);
        foreach (var (item, _) in _itemPausedMap)
            _itemPausedMap[item] = false;
        StartNextDownloads();
    }

    /// <summary>
    /// Returns an empty list after a cancel, even while the cancelled tasks are still unwinding.
    /// </summary>
    public List<DownloadItem> GetActiveItems() =>
        _cancelled ? [] : _itemCtsMap.Keys.ToList();

    /// <summary>
    /// Dequeues under the lock and launches outside it. For example, with a limit of 3, one running
    /// item and four queued, it dequeues two, leaving _running at 3 and two items still queued.
    /// </summary>
    private void StartNextDownloads()
    {
        var toStart = new List<DownloadItem>();
        lock (_sync)
        {
            if (_disposed || _cancelled || _pausedAll) return;
            while (_running < _maxConcurrent && _queue.TryDequeue(out var item))
            {
                _running++;
                Interlocked.Decrement(ref _queueCount);
                Interlocked.Add(ref _queueTotalSize, -item.TotalSize);
                toStart.Add(item);
                LogService.Info($"[DIAG] StartNextDownloads DEQUEUED: {item.FileName}, _running={_running}, queueCount={_queueCount}");
            }
        }
        if (toStart.Count == 0) return;
        foreach (var item in toStart)
        {
            LogService.Info($"[DIAG] StartNextDownloads launching: {item.FileName}");
            // RunItemAsync is called outside the lock because it runs synchronously up to its
            // first await.
            var task = RunItemAsync(item);
            _activeTasks[item] = task;
            // The continuation removes the entry even when the task finished before it was stored
            // on the line above.
            _ = task.ContinueWith(
                _ => _activeTasks.TryRemove(item, out _),
                TaskScheduler.Default);
        }
        SafeRaise(() => QueueChanged?.Invoke());
    }

    /// <summary>
    /// Runs one item's whole lifetime: it registers a token source (or gives up if a cancel came
    /// first), runs DownloadItemAsync, removes all per-item state, frees the slot, launches the
    /// next item, and raises AllCompleted when it was the last one.
    /// </summary>
    private async Task RunItemAsync(DownloadItem item)
    {
        // === DIAGNOSTIC ===
        var swTotal = Stopwatch.StartNew();
        LogService.Info($"[DIAG] RunItemAsync START: {item.FileName}, _running={_running}");

        // Force execution onto a ThreadPool thread instead of the caller's context.
        // This guarantees the download begins regardless of what thread started us.
        await Task.Yield();

        LogService.Info($"[DIAG] RunItemAsync after Yield: {item.FileName}, elapsed={swTotal.ElapsedMilliseconds}ms");

        var itemCts = new CancellationTokenSource();
        lock (_sync)
        {
            // A cancel arrived between the dequeue and this point. The slot and path are released,
            // and no completion event is raised.
            if (_cancelled)
            {
                _running--;
                _trackedPaths.TryRemove(item.DestinationPath, out _);
                itemCts.Dispose();
                LogService.Info($"[DIAG] RunItemAsync CANCELLED: {item.FileName}, _running={_running}, elapsed={swTotal.ElapsedMilliseconds}ms");
                return;
            }
            _itemCtsMap[item] = itemCts;
            // Each run starts unpaused, which overrides any pause flag set while the item was
            // still queued.
            _itemPausedMap[item] = false;
        }
        SafeRaise(() => ActiveDownloadsChanged?.Invoke());

        try
        {
            var swDownload = Stopwatch.StartNew();
            await DownloadItemAsync(item, itemCts.Token).ConfigureAwait(false);
            swDownload.Stop();
            LogService.Info($"[DIAG] RunItemAsync DownloadItemAsync DONE: {item.FileName}, status={item.Status}, duration={swDownload.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            LogService.Error($"[DIAG] RunItemAsync UNHANDLED ERROR: {item.FileName}, elapsed={swTotal.ElapsedMilliseconds}ms", ex);
            // Safety net: never let an exception silently drop out of fire-and-forget
            // and leave the item permanently stuck in a spinning transfer skeleton.
            // DownloadItemAsync already records expected failures; only synthesise a
            // terminal Error for anything that escaped it.
            // An item already Completed or Cancelled keeps that status; only an unfinished one is
            // forced to Error.
            if (item.Status != DownloadStatus.Completed && item.Status != DownloadStatus.Cancelled)
            {
                item.Status = DownloadStatus.Error;
                item.ErrorMessage = ex.Message;
                SafeRaise(() => ItemError?.Invoke(item, ex.Message));
            }
        }

        bool allDone;
        lock (_sync)
        {
            _itemCtsMap.TryRemove(item, out _);
            _running--;
            // allDone is computed under the same lock as the decrement, so at most one finishing
            // item sees zero running with an empty queue. It stays false after a cancel, so
            // AllCompleted does not follow DownloadCancelled.
            allDone = _running == 0 && _queue.IsEmpty && !_cancelled;
            LogService.Info($"[DIAG] RunItemAsync finally: {item.FileName}, _running={_running}, allDone={allDone}");
        }
        // Every per-item dictionary is cleared so that re-enqueueing the same item object, or the
        // same path, starts with clean pause, stall and tracking state.
        _itemGateMap.TryRemove(item, out _);
        _itemPausedMap.TryRemove(item, out _);
        _activeTasks.TryRemove(item, out _);
        _trackedPaths.TryRemove(item.DestinationPath, out _);
        _userPausedItems.TryRemove(item, out _);
        _watchdogItemLastBytes.TryRemove(item, out _);
        _watchdogItemStallTicks.TryRemove(item, out _);
        _watchdogPausedItems.TryRemove(item, out _);
        itemCts.Dispose();
        SafeRaise(() => ActiveDownloadsChanged?.Invoke());
        var swNext = Stopwatch.StartNew();
        // Freed slots are refilled before AllCompleted is raised. The queue was empty when allDone
        // became true, so nothing new can start in that case.
        StartNextDownloads();
        swNext.Stop();
        LogService.Info($"[DIAG] RunItemAsync StartNextDownloads DONE: {item.FileName}, duration={swNext.ElapsedMilliseconds}ms, totalElapsed={swTotal.ElapsedMilliseconds}ms");

        if (allDone)
        {
            SafeRaise(() => AllCompleted?.Invoke());
        }
    }

    /// <summary>
    /// Loops until the item reaches a terminal status. Each pass waits out a pause, runs one
    /// attempt behind a fresh gate token, and then completes, resumes after a pause, cancels,
    /// retries through auth, backs off and retries, or fails. RetryCount is reset at entry, but
    /// AttemptCount is not reset here, so the 100-attempt cap spans every run of the item.
    /// </summary>
    private async Task DownloadItemAsync(DownloadItem item, CancellationToken ct)
    {
        item.RetryCount = 0;
        var authAttempts = 0;

        while (true)
        {
            // Pause is polled every 150 ms. A real cancel of ct ends the delay early and falls
            // through to the cancel branch below.
            while (IsItemPaused(item) && !ct.IsCancellationRequested)
            {
                item.Status = DownloadStatus.Paused;
                try { await Task.Delay(150, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }

            if (ct.IsCancellationRequested)
            {
                item.Status = DownloadStatus.Cancelled;
                CleanupPartFile(item);
                PruneEmptyFolders(item);
                return;
            }

            // The start time goes to the auth handler, and the part size is used later to tell
            // whether the failed attempt made progress.
            var attemptStartedUtc = DateTime.UtcNow;
            var attemptStartBytes = GetPartBytes(item);
            item.AttemptCount++;
            // A new gate is made for every attempt because the previous one may already be
            // cancelled. Publishing it in _itemGateMap is how PauseItem and CancelAndWake reach
            // it.
            var gate = new CancellationTokenSource();
            _itemGateMap[item] = gate;
            Attempt attempt;
            try
            {
                attempt = await DownloadSingleFileAsync(item, gate.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                attempt = new Attempt(Outcome.Cancelled);
            }
            catch (Exception ex)
            {
                attempt = new Attempt(Outcome.Failed, ex);
            }
            finally
            {
                // The gate is unpublished before disposal. A pause call racing with this finds
                // either no gate or a disposed one, and the callers ignore
                // ObjectDisposedException.
                _itemGateMap.TryRemove(item, out _);
                gate.Dispose();
            }

            switch (attempt.Outcome)
            {
                case Outcome.Completed:
                    item.Status = DownloadStatus.Completed;
                    LogService.Info($"Downloaded: {item.FileName} ({Formatters.FormatSize(item.TotalSize)})");
                    // ItemCompleted is invoked directly, not through SafeRaise. An exception from
                    // its handler reaches the catch in RunItemAsync, which keeps the Completed
                    // status.
                    ItemCompleted?.Invoke(item);
                    return;

                // A gate cancel from a pause, with no real cancel, loops back to the polling wait.
                // The .download part is kept so the next attempt resumes from it.
                case Outcome.Cancelled when !ct.IsCancellationRequested && IsItemPaused(item):
                    // Paused: wait on the pause loop, then resume from the .download part
                    continue;

                case Outcome.Cancelled:
                    item.Status = DownloadStatus.Cancelled;
                    CleanupPartFile(item);
                    PruneEmptyFolders(item);
                    return;

                default: // Failed
                    var error = Unwrap(attempt.Error!);
                    // Auth is retried only for 401 or 403, only when a handler is set, only with
                    // fewer than two auth retries so far, and only when not cancelled. When the
                    // handler declines or throws, the error falls through; IsRetryable rejects 401
                    // and 403, so the item ends with the matching localized error.
                    if (error is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } reqEx
                        && AuthRequiredHandler is { } authHandler
                        && authAttempts < 2
                        && !ct.IsCancellationRequested)
                    {
                        authAttempts++;
                        bool authorized;
                        try
                        {
                            authorized = await authHandler(new AuthRequest(item, reqEx.StatusCode!.Value, attemptStartedUtc))
                                .ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            LogService.Warn($"Auth handler failed for {item.FileName}: {ex.Message}");
                            authorized = false;
                        }

                        if (authorized)
                        {
                            LogService.Info($"Retrying {item.FileName} after authorization change");
                            continue;
                        }
                    }

                    // A failed attempt that still grew the part file resets the retry budget. For
                    // example, after six retries, a failure that added bytes resets RetryCount to
                    // 0, and the increment below makes it 1.
                    var resumedBytes = GetPartBytes(item);
                    if (resumedBytes > attemptStartBytes)
                    {
                        item.RetryCount = 0;
                        item.DownloadedBytes = resumedBytes;
                    }
                    // Backoff is min(2000 × RetryCount, 15000) ms: 2 s for the first retry, 14 s
                    // for the seventh, and 15 s for the eighth (16 s capped).
                    if (item.AttemptCount < 100 && item.RetryCount < 8 && IsRetryable(error))
                    {
                        item.RetryCount++;
                        LogService.Warn($"Retry {item.RetryCount}/8 (attempt {item.AttemptCount}/100) for {item.FileName}: {error.Message}");
                        try
                        {
                            // The delay listens only to the item token, not the gate. A pause
                            // during backoff lets the delay run out, and the polling loop then
                            // holds the item.
                            await Task.Delay(Math.Min(2000 * item.RetryCount, 15000), ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            item.Status = DownloadStatus.Cancelled;
                            // CancelAndWake clears the pause flag, so a real cancel deletes the
                            // part. The part is kept only while the item is still marked paused.
                            if (!IsItemPaused(item))
                            {
                                CleanupPartFile(item);
                                PruneEmptyFolders(item);
                            }
                            return;
                        }
                        continue;
                    }

                    // Terminal failure: the part file stays on disk (KeepPartFileForResume only
                    // logs its size), and ItemError carries the localized message.
                    var message = FormatError(error);
                    item.Status = DownloadStatus.Error;
                    item.ErrorMessage = message;
                    LogService.Error($"Download failed: {item.FileName}", error);
                    KeepPartFileForResume(item);
                    PruneEmptyFolders(item);
                    SafeRaise(() => ItemError?.Invoke(item, message));
                    return;
            }
        }
    }

    /// <summary>
    /// Transport attempt of a single file. Always disposes its streams on every exit path and
    /// propagates failures as exceptions (with Status untouched). Cancellation via this.ct is
    /// made non-fatal by the gate-race path so pause keeps the .download part for HTTP Range
    /// resume; the outer linked token (destroyed in CancelAll) is the only real cancel.
    /// </summary>
    private async Task<Attempt> DownloadSingleFileAsync(DownloadItem item, CancellationToken ct)
    {
        item.Status = DownloadStatus.Downloading;
        item.ErrorMessage = null;
        item.SpeedBytesPerSecond = 0;

        var path = item.DestinationPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var partPath = path + ".download";
        // Progress starts at the existing part length, which is the point the transfer resumes
        // from.
        item.DownloadedBytes = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        var expectedSize = item.TotalSize;

        // A final file whose size matches, and whose hash also matches when a valid one is known,
        // counts as complete without any network request. A mismatching file is deleted and
        // downloaded again.
        if (File.Exists(path) && item.TotalSize > 0 && new FileInfo(path).Length == item.TotalSize)
        {
            if (!NeedsVerification(item) || VerifySha256(path, item.VerificationOid))
            {
                item.DownloadedBytes = item.TotalSize;
                LogService.Info($"File already exists with correct size: {item.FileName}");
                return new Attempt(Outcome.Completed);
            }
            LogService.Warn($"SHA256 mismatch for existing file: {item.FilePath}");
            TryDeleteFile(path);
        }

        // Linked to the gate, so a pause stops the downloader too. The heartbeat can also cancel
        // it alone to cut off a stall without touching the gate.
        var progressCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Manual throttle: Progress<T> calls SynchronizationContext.Post for EVERY report,
            // which under heavy multithreaded download (4+ threads doing 64KB writes continuously)
            // floods the dispatcher queue and blocks the download pipeline itself. Filter at source.
            // Smoothed speed (exponential moving average) instead of per-report instantaneous speed,
            // which swings wildly with each read-and-write pair.
            var lastUiUpdate = 0L;
            var progress = new Progress<DownloadProgress>(p =>
            {
                item.DownloadedBytes = p.ReceivedBytes;
                if (p.TotalBytes > 0) item.TotalSize = p.TotalBytes;
                var instSpeed = p.BytesPerSecond;
                // Worked example: with a smoothed 10 MB/s and a new reading of 20 MB/s, the result
                // is 10 × 0.65 + 20 × 0.35 = 13.5 MB/s. With 270 MB left, the ETA is 20 s. A speed
                // at or below zero takes the new reading directly.
                item.SpeedBytesPerSecond = item.SpeedBytesPerSecond <= 0
                    ? instSpeed
                    : item.SpeedBytesPerSecond * 0.65 + instSpeed * 0.35;
                var smoothSpeed = item.SpeedBytesPerSecond;
                item.EstimatedTimeRemaining = smoothSpeed > 0 && item.TotalSize > p.ReceivedBytes
                    ? TimeSpan.FromSeconds((item.TotalSize - p.ReceivedBytes) / smoothSpeed)
                    : TimeSpan.Zero;
                var now = Environment.TickCount64;
                // lastUiUpdate starts at 0, so the first report always raises the event, and later
                // ones are raised only when 300 ms or more have passed.
                if (now - lastUiUpdate >= 300)
                {
                    lastUiUpdate = now;
                    SafeRaise(() => ItemProgressChanged?.Invoke(item));
                }
            });

            using var downloader = new SimpleDownloader(_api.HttpClient, item.DownloadUrl, path, progressCts.Token, progress, item.TotalSize);
            // Stall watchdog: transfers can stall mid-file with no progress, and the download
            // task offers no hard timeout, so cut it off after 60s without received bytes by
            // cancelling progressCts; the retry path resumes from the .download part.
            var lastBytes = 0L;
            var lastGrowthTick = Environment.TickCount64;
            // Started with CancellationToken.None so it always runs, and it ends when progressCts
            // is cancelled. Every 3 s it compares the byte count. The 60 s clock only runs once
            // some bytes have arrived, so a transfer that never receives its first byte is not cut
            // off here.
            var heartbeat = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
                try
                {
                    while (await timer.WaitForNextTickAsync(progressCts.Token).ConfigureAwait(false))
                    {
                        var received = item.DownloadedBytes;
                        if (received > 0)
                        {
                            if (received != lastBytes)
                            {
                                lastGrowthTick = Environment.TickCount64;
                                lastBytes = received;
                            }
                            else if (Environment.TickCount64 - lastGrowthTick >= 60_000)
                            {
                                item.ErrorMessage = LocalizationService.Instance["Err.Stall"];
                                LogService.Warn($"[stall] {item.FileName}: нет прироста байтов >60 сек — отмена");
                                progressCts.Cancel();
                                break;
                            }
                        }
                        LogService.Info($"[hb] {item.FileName}: received={received} pool(threads={ThreadPool.ThreadCount}, pending={ThreadPool.PendingWorkItemCount}) running={_running}");
                    }
                }
                catch (OperationCanceledException) { }
            }, CancellationToken.None);

            LogService.Info($"[DIAG] Starting download: {item.FileName} from {item.DownloadUrl} " +
                $"(token={(string.IsNullOrEmpty(_api.Token) ? "no" : "yes")}, running={_running})");
            // A cancellation while the gate is still live can only come from the heartbeat
            // cancelling progressCts, so it becomes a retryable IOException. A gate cancel or any
            // other exception is held in pendingError until the heartbeat has finished, then
            // rethrown, and DownloadItemAsync maps it to Cancelled or Failed.
            Exception? pendingError = null;
            Attempt? stalledAttempt = null;
            try
            {
                var sw = Stopwatch.StartNew();
                LogService.Info($"[DIAG] Download START: {item.FileName}");
                await downloader.DownloadAsync().ConfigureAwait(false);
                sw.Stop();
                LogService.Info($"[DIAG] Download END: {item.FileName}, received={item.DownloadedBytes}, duration={sw.ElapsedMilliseconds}ms");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Stall cut-off (progressCts cancelled by the heartbeat): report a retryable
                // error so the .download part is resumed.
                stalledAttempt = new Attempt(Outcome.Failed, new IOException(LocalizationService.Instance["Err.NoData"]));
            }
            catch (Exception ex)
            {
                pendingError = ex;
            }
            finally
            {
                // Cancelled on every exit path so the heartbeat loop stops.
                progressCts.Cancel();
            }

            // Awaiting the heartbeat ensures it no longer reads or writes the item once the
            // attempt result is decided.
            try { await heartbeat.ConfigureAwait(false); } catch { }

            // Rethrows with the original stack trace preserved.
            if (pendingError is not null) ExceptionDispatchInfo.Capture(pendingError).Throw();
            if (stalledAttempt is { } stalled)
                return stalled;
            // The downloader returned normally but the gate was cancelled, so this counts as a
            // pause or cancel, not a failure.
            if (ct.IsCancellationRequested)
                return new Attempt(Outcome.Cancelled);

            // Without completion the attempt fails, with a different message depending on whether
            // a part file is left to resume from.
            if (!downloader.IsCompleted)
            {
                if (File.Exists(path + ".download"))
                    return new Attempt(Outcome.Failed, new IncompleteDownloadException(LocalizationService.Instance["Err.IncompletePart"]));

                return new Attempt(Outcome.Failed, new IncompleteDownloadException(LocalizationService.Instance["Err.Incomplete"]));
            }

            if (!File.Exists(path))
                return new Attempt(Outcome.Failed, new FileNotFoundException(LocalizationService.Instance["Err.FileMissing"], path));

            var fileSize = new FileInfo(path).Length;
            // When a valid hash is known, a matching hash wins over the reported size, and
            // TotalSize is updated to the size on disk. On a mismatch, a file shorter than
            // expected goes back to being the part for a resume. Any other mismatch deletes the
            // file and raises the integrity error, which IsRetryable never retries.
            if (NeedsVerification(item))
            {
                if (VerifySha256(path, item.VerificationOid))
                {
                    if (expectedSize > 0 && fileSize != expectedSize)
                        LogService.Warn($"Size metadata mismatch: {item.FilePath}: on disk {fileSize}, API reported {expectedSize} — trusting SHA256");
                    item.TotalSize = fileSize;
                    item.DownloadedBytes = fileSize;
                    return new Attempt(Outcome.Completed);
                }

                if (expectedSize > 0 && fileSize < expectedSize)
                {
                    LogService.Warn($"Incomplete part (hash mismatch): {item.FilePath}: on disk {fileSize}, expected {expectedSize} — resuming");
                    // overwrite: true replaces any leftover part, so the next attempt resumes from
                    // exactly fileSize bytes.
                    File.Move(path, partPath, overwrite: true);
                    item.TotalSize = expectedSize;
                    item.DownloadedBytes = fileSize;
                    return new Attempt(Outcome.Failed, new IncompleteDownloadException(LocalizationService.Instance["Err.IncompletePart"]));
                }

                LogService.Warn($"SHA256 mismatch after download: {item.FilePath}");
                TryDeleteFile(path);
                return new Attempt(Outcome.Failed, new DownloadIntegrityException(LocalizationService.Instance["Err.ChecksumMismatch"]));
            }

            // With no hash, any size difference from a known expected size, larger or smaller,
            // moves the file back to the part and fails the attempt as incomplete.
            if (expectedSize > 0 && fileSize != expectedSize)
            {
                LogService.Warn($"Size mismatch: {item.FilePath}: on disk {fileSize}, expected {expectedSize} — resuming");
                File.Move(path, partPath, overwrite: true);
                item.TotalSize = expectedSize;
                item.DownloadedBytes = fileSize;
                return new Attempt(Outcome.Failed, new IncompleteDownloadException(LocalizationService.Instance["Err.IncompletePart"]));
            }

            // With no expected size (zero or less), any file the downloader completed is accepted
            // at its size on disk.
            item.TotalSize = fileSize;
            item.DownloadedBytes = fileSize;
            return new Attempt(Outcome.Completed);
        }
        finally
        {
            progressCts.Dispose();
        }
    }

    private static bool NeedsVerification(DownloadItem item) => IsHexSha256(item.VerificationOid);

    /// <summary>
    /// Requires exactly 64 hex characters in either case. For example, a 40-character value fails,
    /// and that item is checked by size only.
    /// </summary>
    private static bool IsHexSha256(string? oid)
    {
        return !string.IsNullOrWhiteSpace(oid) &&
               oid.Length == 64 &&
               oid.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Hashes the whole file. Convert.ToHexString returns uppercase, hence the case-insensitive
    /// comparison. Any I/O error returns false, which callers treat the same as a mismatch.
    /// </summary>
    private static bool VerifySha256(string path, string expected)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var sha256 = SHA256.Create();
            var hash = Convert.ToHexString(sha256.ComputeHash(stream));
            return hash.Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            LogService.Warn($"SHA256 verification failed for {path}: {ex.Message}");
            return false;
        }
    }

    private static void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { LogService.Warn($"Failed to delete {path}: {ex.Message}"); }
    }

    /// <summary>
    /// A handler exception is logged instead of propagating, so a failing handler cannot interrupt
    /// the queue, the watchdog or the retry loop.
    /// </summary>
    private static void SafeRaise(Action raise)
    {
        try { raise(); }
        catch (Exception ex) { LogService.Warn($"UI event handler failed: {ex.Message}"); }
    }

    /// <summary>
    /// Peels nested single-inner AggregateExceptions until a concrete exception remains. An
    /// aggregate with several inner exceptions is returned as it is.
    /// </summary>
    private static Exception Unwrap(Exception ex)
    {
        while (ex is AggregateException { InnerExceptions.Count: 1 } agg)
            ex = agg.InnerExceptions[0];
        return ex;
    }

    /// <summary>
    /// Derives from IOException but is matched first in IsRetryable and FormatError, so it never
    /// reaches their generic IOException checks.
    /// </summary>
    private sealed class DownloadIntegrityException(string message) : IOException(message);

    /// <summary>
    /// Decides in order. Integrity errors are never retried. HTTP 408 and 429 and any 5xx are
    /// retried, and any other status, such as 404, is not. Access, unsupported-path and
    /// missing-directory errors are not retried. An IOException whose HResult low word is 39 or 112
    /// (the codes FormatError reports as disk-full) is not retried. Anything else, including an
    /// HTTP error with no status code, is retried.
    /// </summary>
    private static bool IsRetryable(Exception ex)
    {
        if (ex is DownloadIntegrityException)
            return false;

        if (ex is HttpRequestException reqEx && reqEx.StatusCode is { } sc)
        {
            return sc switch
            {
                HttpStatusCode.RequestTimeout or
                HttpStatusCode.TooManyRequests => true,
                _ => (int)sc >= 500
            };
        }
        if (ex is UnauthorizedAccessException or NotSupportedException or DirectoryNotFoundException)
            return false;

        if (ex is IOException ioEx)
        {
            // The mask keeps the low 16 bits of the HResult, where a wrapped Win32 error code
            // sits.
            var win32 = ioEx.HResult & 0xFFFF;
            if (win32 == 39 || win32 == 112)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Maps known failures to localized messages and otherwise falls back to the exception's own
    /// message. An HTTP status that is not listed keeps its raw message.
    /// </summary>
    private static string FormatError(Exception ex)
    {
        if (ex is DownloadIntegrityException)
            return LocalizationService.Instance["Err.ChecksumMismatch"];

        if (ex is HttpRequestException reqEx && reqEx.StatusCode is { } sc)
        {
            return sc switch
            {
                HttpStatusCode.Unauthorized => LocalizationService.Instance["Err.Auth401"],
                HttpStatusCode.Forbidden => LocalizationService.Instance["Err.Forbidden403"],
                HttpStatusCode.NotFound => LocalizationService.Instance["Err.NotFound404"],
                HttpStatusCode.TooManyRequests => LocalizationService.Instance["Err.Rate429"],
                _ => ex.Message
            };
        }

        // Disk-full is recognised by either the message text or the same two low-word codes that
        // IsRetryable refuses to retry.
        if (ex is IOException ioEx && (ioEx.Message.Contains("not enough space", StringComparison.OrdinalIgnoreCase) ||
                                       (ioEx.HResult & 0xFFFF) == 39 || (ioEx.HResult & 0xFFFF) == 112))
            return LocalizationService.Instance["Err.DiskFull"];

        return ex.Message;
    }

    /// <summary>
    /// Deleting the part means a later download of the same file starts from zero. A failed delete
    /// is only logged.
    /// </summary>
    private static void CleanupPartFile(DownloadItem item)
    {
        var partPath = item.DestinationPath + ".download";
        try
        {
            if (File.Exists(partPath))
            {
                File.Delete(partPath);
                LogService.Info($"Deleted partial file: {Path.GetFileName(partPath)}");
            }
        }
        catch (Exception ex) { LogService.Warn($"Failed to delete partial file {partPath}: {ex.Message}"); }
    }

    /// <summary>
    /// Returns 0 both when no part exists and when its size cannot be read, so a read failure looks
    /// like "no progress" to the retry logic.
    /// </summary>
    private static long GetPartBytes(DownloadItem item)
    {
        try
        {
            var partPath = item.DestinationPath + ".download";
            return File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        }
        catch (Exception ex)
        {
            LogService.Warn($"Failed to read partial file size {item.DestinationPath}.download: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Leaves the file untouched and only logs its size, and only when it is not empty.
    /// </summary>
    private static void KeepPartFileForResume(DownloadItem item)
    {
        var partPath = item.DestinationPath + ".download";
        var bytes = GetPartBytes(item);
        if (bytes > 0)
            LogService.Info($"Kept partial file for resume: {Path.GetFileName(partPath)} ({Formatters.FormatSize(bytes)})");
    }

    /// <summary>
    /// Walks up from the file's folder, deleting each empty directory, and stops at the root folder
    /// (compared as full paths, ignoring case) or at the first directory that is not empty. For
    /// example, with root D:\m and an item at D:\m\a\b\f, empty folders b and then a are removed,
    /// and the walk stops at m.
    /// </summary>
    private static void PruneEmptyFolders(DownloadItem item)
    {
        var root = item.RootFolder;
        var folder = Path.GetDirectoryName(item.DestinationPath);
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(folder))
            return;

        try
        {
            for (var dir = new DirectoryInfo(folder);
                 dir is not null && dir.Exists;
                 dir = dir.Parent)
            {
                if (string.Equals(Path.GetFullPath(dir.FullName), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
                    break;

                if (Directory.GetFileSystemEntries(dir.FullName).Length > 0)
                    break;

                dir.Delete();
            }
        }
        catch (Exception ex)
        {
            LogService.Warn($"Failed to prune empty folder: {ex.Message}");
        }
    }

    /// <summary>
    /// _disposed is set first so a concurrent Enqueue returns early. Active items are cancelled and
    /// woken, and queued items are dropped. Unlike CancelAll, no event is raised, and running tasks
    /// are not awaited; WaitForActiveDownloadsAsync does that.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        StopWatchdog();
        lock (_sync)
        {
            // Terminal: any DownloadAsync running concurrently must not requeue items via Enqueue.
            _cancelled = true;
            foreach (var (item, cts) in _itemCtsMap)
                CancelAndWake(item, cts);
            while (_queue.TryDequeue(out _)) { }
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Waits on a snapshot of the running tasks, so tasks started later are not included. The
    /// returned task completes when all of them settle or the timeout elapses, whichever comes
    /// first. It does not fault when a download fails, and the caller cannot tell which of the two
    /// happened.
    /// </summary>
    public Task WaitForActiveDownloadsAsync(TimeSpan timeout)
    {
        var active = _activeTasks.Values.ToArray();
        if (active.Length == 0)
            return Task.CompletedTask;

        return Task.WhenAny(Task.WhenAll(active), Task.Delay(timeout));
    }
}
