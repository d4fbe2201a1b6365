using HuggingFaceDownloader.Localization;
using HuggingFaceDownloader.Models;
using HuggingFaceDownloader.Services;

namespace HuggingFaceDownloader.Tests;

/// <summary>Jobs 5, 6 and 7: downloads, pause and cancel, and the queue, against the stand-in.</summary>
public class DownloadTests
{
    private readonly string _destination = Directory.CreateTempSubdirectory("dest-").FullName;

    [Fact]
    public async Task DownloadsFilesIntoOwnerFoldersCheckedBySha256()
    {
        await using var hub = await StandIn.StartAsync();
        // Placed under weights/ so the test can check that repo subfolders are kept below the
        // owner folder, with no repo-name folder in between.
        var big = hub.AddFile("alice/tiny/weights/model.gguf", 1024 * 1024 + 100);
        var small = hub.AddFile("alice/tiny/config.json", 300);
        using var api = hub.NewApi();
        using var service = new DownloadService(api, 3);
        var items = await StandIn.ItemsAsync(api, _destination, "alice", "tiny", "weights/model.gguf", "config.json");
        var completed = new List<string>();
        // Raised from concurrent transfers, three at a time here, hence the lock.
        service.ItemCompleted += i => { lock (completed) completed.Add(i.FilePath); };

        await service.DownloadAsync(items, CancellationToken.None);

        Assert.All(items, i => Assert.Equal(DownloadStatus.Completed, i.Status));
        // A hash to check the finished file against must have been set on the first item.
        Assert.NotNull(items[0].VerificationOid);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(_destination, "alice", "weights", "model.gguf")));
        Assert.Equal(small, File.ReadAllBytes(Path.Combine(_destination, "alice", "config.json")));
        Assert.Equal(2, completed.Count);
    }

    [Fact]
    public async Task ResumesAPartFileWithRange()
    {
        await using var hub = await StandIn.StartAsync();
        var bytes = hub.AddFile("alice/tiny/data.bin", 200_000);
        using var api = hub.NewApi();
        using var service = new DownloadService(api);
        var item = (await StandIn.ItemsAsync(api, _destination, "alice", "tiny", "data.bin"))[0];
        // The part left from before holds other bytes than the file, so a fresh fetch would
        // overwrite them and only a ranged one keeps them.
        Directory.CreateDirectory(Path.GetDirectoryName(item.DestinationPath)!);
        var part = new byte[80_000];
        File.WriteAllBytes(item.DestinationPath + ".download", part);

        await service.DownloadAsync([item], CancellationToken.None);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        // The result is the 80,000 bytes already there followed by the file from offset 80,000,
        // 200,000 bytes in all.
        Assert.Equal([.. part, .. bytes[80_000..]], File.ReadAllBytes(item.DestinationPath));
        // The part file is gone once the finished file is in place.
        Assert.False(File.Exists(item.DestinationPath + ".download"));
    }

    [Fact]
    public async Task WrongChecksumAndMissingFileEndInErrorWithTheirMessages()
    {
        await using var hub = await StandIn.StartAsync();
        hub.AddFile("alice/tiny/model.gguf", 1024 * 1024);
        using var api = hub.NewApi();
        using var service = new DownloadService(api);
        var corrupt = (await StandIn.ItemsAsync(api, _destination, "alice", "tiny", "model.gguf"))[0];
        // 64 hex characters, the length of a SHA-256 digest, but not the file's digest, so the
        // check fails after the whole 1 MiB has arrived.
        corrupt.VerificationOid = new string('a', 64);
        var missing = new DownloadItem
        {
            FileName = "gone.bin", FilePath = "gone.bin", TotalSize = 10,
            DestinationPath = Path.Combine(_destination, "alice", "gone.bin"), RootFolder = _destination,
            DownloadUrl = api.GetDownloadUrl("alice", "tiny", "main", "gone.bin", "models"),
        };
        var errors = new List<string>();
        service.ItemError += (_, message) => { lock (errors) errors.Add(message); };

        await service.DownloadAsync([corrupt, missing], CancellationToken.None);

        Assert.Equal((DownloadStatus.Error, LocalizationService.Instance["Err.ChecksumMismatch"]), (corrupt.Status, corrupt.ErrorMessage));
        // The file that failed its check is not left under its final name.
        Assert.False(File.Exists(corrupt.DestinationPath));
        // An AttemptCount of 1 shows that a 404 is not retried.
        Assert.Equal((DownloadStatus.Error, LocalizationService.Instance["Err.NotFound404"], 1), (missing.Status, missing.ErrorMessage, missing.AttemptCount));
        // ItemError is raised once for each failed file.
        Assert.Equal(2, errors.Count);
    }

    [Fact]
    public async Task PauseKeepsThePartAndResumeCompletesCancelRemovesIt()
    {
        // At 100,000 B/s each 150,000-byte file takes more than a second, which leaves time to
        // pause and cancel during the transfer.
        await using var hub = await StandIn.StartAsync("--slow", "100000");
        var first = hub.AddFile("alice/tiny/a.bin", 150_000);
        hub.AddFile("alice/tiny/b.bin", 150_000);
        using var api = hub.NewApi();
        using var service = new DownloadService(api, 2);
        var items = await StandIn.ItemsAsync(api, _destination, "alice", "tiny", "a.bin", "b.bin");
        var run = service.DownloadAsync(items, CancellationToken.None);

        // Both transfers must have written bytes first, so that pausing has a part file to keep
        // and cancelling has one to delete.
        await StandIn.WaitUntil(() => items.All(i => i.DownloadedBytes > 0));
        service.PauseItem(items[0]);
        service.CancelItem(items[1]);
        await StandIn.WaitUntil(() => items[0].Status == DownloadStatus.Paused && items[1].Status == DownloadStatus.Cancelled);
        Assert.True(service.IsItemPaused(items[0]));
        Assert.True(new FileInfo(items[0].DestinationPath + ".download").Length > 0);

        service.ResumeItem(items[0]);
        // The run task covers both items and ends only once the resumed one completes; the timeout
        // turns a stuck run into a failure instead of a hang.
        await run.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(DownloadStatus.Completed, items[0].Status);
        Assert.Equal(first, File.ReadAllBytes(items[0].DestinationPath));
        Assert.Equal(DownloadStatus.Cancelled, items[1].Status);
        // Cancelling deleted the part file and left no finished file.
        Assert.False(File.Exists(items[1].DestinationPath + ".download"));
        Assert.False(File.Exists(items[1].DestinationPath));
    }

    [Fact]
    public async Task CancelAllEndsTheRun()
    {
        // 200,000 bytes at 50,000 B/s is about four seconds, so CancelAll lands during the
        // transfer.
        await using var hub = await StandIn.StartAsync("--slow", "50000");
        hub.AddFile("alice/tiny/a.bin", 200_000);
        using var api = hub.NewApi();
        using var service = new DownloadService(api);
        var items = await StandIn.ItemsAsync(api, _destination, "alice", "tiny", "a.bin");
        var run = service.DownloadAsync(items, CancellationToken.None);
        await StandIn.WaitUntil(() => items[0].DownloadedBytes > 0);

        service.CancelAll();

        // CancelAll ends the whole DownloadAsync task with a cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(10)));
        // Polled, because removing the part file may finish after the task has ended.
        await StandIn.WaitUntil(() => !File.Exists(items[0].DestinationPath + ".download"));
        Assert.Equal(DownloadStatus.Cancelled, items[0].Status);
    }

    [Fact]
    public async Task DownloadAsyncWithNothingToQueueCompletesOrEndsCancelledAfterDispose()
    {
        await using var hub = await StandIn.StartAsync();
        using var api = hub.NewApi();
        var service = new DownloadService(api);

        // An empty list must finish at once; the five-second cap turns a hang into a failure.
        await service.DownloadAsync([], CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));

        service.Dispose();
        // After Dispose, DownloadAsync with an item ends cancelled instead of running.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => service.DownloadAsync([new DownloadItem { DestinationPath = Path.Combine(_destination, "a.bin") }], CancellationToken.None)
                .WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task QueueMovesRemovesAndClearsWaitingFiles()
    {
        // At 20,000 B/s a.bin takes about five seconds, so it is still running throughout the test
        // and the other files stay waiting.
        await using var hub = await StandIn.StartAsync("--slow", "20000");
        // a.bin is 100,000 bytes; b, c and d get 1000 times their letter's distance from 'a',
        // which is 1000, 2000 and 3000 bytes.
        foreach (var name in new[] { "a", "b", "c", "d" })
            hub.AddFile($"alice/tiny/{name}.bin", name == "a" ? 100_000 : 1000 * (name[0] - 'a'));
        using var api = hub.NewApi();
        using var service = new DownloadService(api, 1);
        var items = await StandIn.ItemsAsync(api, _destination, "alice", "tiny", "a.bin", "b.bin", "c.bin", "d.bin");
        var (b, c, d) = (items[1], items[2], items[3]);

        // Enqueue reports all four files and their 106,000 bytes. With one slot a.bin starts at
        // once, leaving three files waiting with 1000 + 2000 + 3000 = 6000 bytes.
        Assert.Equal((4, 100_000L + 6000), service.Enqueue(items));
        Assert.Equal((3, 6000L), (service.QueueCount, service.QueueTotalSize));
        Assert.Equal([b, c, d], service.GetQueueItems());

        Assert.True(service.MoveQueueItemUp(d));
        Assert.Equal([b, d, c], service.GetQueueItems());
        Assert.True(service.MoveQueueItemDown(b));
        Assert.Equal([d, b, c], service.GetQueueItems());
        // d is already at the head, so it cannot move up and the call gives false.
        Assert.False(service.MoveQueueItemUp(d));

        Assert.True(service.RemoveFromQueue(b));
        Assert.Equal([d, c], service.GetQueueItems());
        // Removing b takes its 1000 bytes off the waiting total: 6000 - 1000 = 5000.
        Assert.Equal((2, 5000L), (service.QueueCount, service.QueueTotalSize));

        service.ClearQueue();
        Assert.Equal((0, 0, 0L), (service.GetQueueItems().Count, service.QueueCount, service.QueueTotalSize));
        // Stops a.bin, which is still running.
        service.CancelAll();
    }
}

/// <summary>
/// The stall watchdog of job 5. A write rate of about 100 bytes/s holds every transfer before its
/// first bytes, so the throttle's process-wide setting keeps these tests in the serial group.
/// </summary>
[Collection("Serial")]
public class WatchdogTests
{
    private readonly string _destination = Directory.CreateTempSubdirectory("dest-").FullName;

    [Fact]
    public async Task StalledTransfersAreResumedWithAFreshCountAndWhenFilesAreAdded()
    {
        await using var hub = await StandIn.StartAsync();
        foreach (var name in new[] { "a", "b", "c" })
            hub.AddFile($"alice/tiny/{name}.bin", 200_000);
        using var api = hub.NewApi();
        using var service = new DownloadService(api, 3);
        var items = await StandIn.ItemsAsync(api, _destination, "alice", "tiny", "a.bin", "b.bin", "c.bin");
        try
        {
            // The last argument is the rate, 0.0001 here where the throttle test uses 2 for 2
            // MB/s; the finally block turns the throttle off again, so later serial tests write at
            // full speed.
            IoThrottle.Instance.Configure(true, 100, 0.0001);
            // Only two of the three files are queued now, so the third can be added later to
            // restart the watchdog.
            service.Enqueue(items[..2]);
            bool Paused() => items[..2].All(service.IsItemPaused);

            // Paused after three ticks without bytes, resumed after the recovery window.
            await StandIn.WaitUntil(Paused, 15);
            await StandIn.WaitUntil(() => !Paused(), 15);
            var resumed = DateTime.UtcNow;
            // A resumed transfer gets three fresh ticks before it counts as stalled again.
            await StandIn.WaitUntil(Paused, 15);
            // The assertion takes the three fresh ticks to last more than three seconds; pausing
            // again sooner would mean the count was not reset on resume.
            Assert.True(DateTime.UtcNow - resumed > TimeSpan.FromSeconds(3), $"paused again after {DateTime.UtcNow - resumed}");

            // Adding a file restarts the watchdog, which resumes the transfers it paused.
            service.Enqueue(items[2..]);
            // The bound here is shorter than above, so the resume has to follow the Enqueue rather
            // than wait out the recovery window.
            await StandIn.WaitUntil(() => !Paused(), 2);
        }
        finally
        {
            // Cancels while the throttle is still slow, then resets the throttle.
            service.CancelAll();
            IoThrottle.Instance.Configure(false, 100, 0);
        }
    }
}
