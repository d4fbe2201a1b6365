/*
 * Checks the downloader's local services: localization, settings and window place, the log,
 * history, the token store, the I/O throttle, URL parsing and file-grid formatting. Several of
 * them are process-wide singletons or static services writing under SettingsService.SettingsDir,
 * so the class sits in the Serial collection. Tests that switch the language, logging or the
 * throttle put them back in finally blocks.
 */
using System.ComponentModel;
using System.Text;
using HuggingFaceDownloader.History;
using HuggingFaceDownloader.History.Models;
using HuggingFaceDownloader.Infrastructure;
using HuggingFaceDownloader.Localization;
using HuggingFaceDownloader.Models;
using HuggingFaceDownloader.Services;
using HuggingFaceDownloader.ViewModels;

namespace HuggingFaceDownloader.Tests;

[Collection("Serial")]
public class LocalServicesTests
{
    [Fact]
    public void LanguageSwitchRetranslatesAndRussianPluralsPickTheirForm()
    {
        var loc = LocalizationService.Instance;
        var raised = new List<string?>();
        PropertyChangedEventHandler handler = (_, e) => raised.Add(e.PropertyName);
        loc.PropertyChanged += handler;
        try
        {
            loc.SetLanguage("ru");
            // Item[] is the name under which a change of the indexer is announced, so bindings
            // that go through loc[...] re-read every string.
            Assert.Contains("Item[]", raised);
            Assert.Equal("Пауза", loc["VM.Pause"]);
            // Russian picks the form from the last digits: 1 and 21 take the singular, 3 takes the
            // 2-to-4 form, and 5 and 12 take the many form, since 11 to 14 always do.
            Assert.Equal(["файл", "файла", "файлов", "файлов", "файл"],
                new[] { 1, 3, 5, 12, 21 }.Select(n => loc.Plural("Plural.File", n)));

            // null falls back to English.
            loc.SetLanguage(null);
            Assert.Equal("Pause", loc["VM.Pause"]);
            Assert.Equal("files", loc.Plural("Plural.File", 3));
            // A missing key gives back the key itself.
            Assert.Equal("No.Such.Key", loc["No.Such.Key"]);
        }
        finally
        {
            loc.PropertyChanged -= handler;
            // Puts the shared singleton back to English.
            loc.SetLanguage("en");
        }
    }

    [Fact]
    public void SettingsRoundTripAndOldTokenFieldsAreDroppedOnLoad()
    {
        // Saves to the real settings file under SettingsDir.
        SettingsService.Save(new AppSettings { Language = "ru", MaxConcurrentDownloads = 2, LastDestinationFolder = "/tmp/x" });
        var loaded = SettingsService.Load();
        Assert.Equal(("ru", 2, "/tmp/x"), (loaded.Language, loaded.MaxConcurrentDownloads, loaded.LastDestinationFolder));

        var path = Path.Combine(SettingsService.SettingsDir, "settings.json");
        // A settings file in an older shape that still holds a plain token.
        File.WriteAllText(path, """{"Language":"en","Token":"hf_secret","UseToken":true}""");
        Assert.Equal("en", SettingsService.Load().Language);
        // Load rewrote the file without those fields, so the secret does not stay on disk;
        // checking for "Token" also covers "UseToken".
        var rewritten = File.ReadAllText(path);
        Assert.DoesNotContain("Token", rewritten);
        Assert.DoesNotContain("hf_secret", rewritten);
    }

    [Fact]
    public void WindowPlaceIsKeptAndTheLogIsWrittenOnlyWhenOn()
    {
        WindowSettingsService.Save(new WindowSettings { Left = 10, Top = 20, Width = 800, Height = 600 });
        var place = WindowSettingsService.Load();
        Assert.Equal((10d, 20d, 800d, 600d), (place.Left, place.Top, place.Width, place.Height));

        // Written while logging is off, so it must not reach the log.
        LogService.Warn("written while off");
        LogService.LoggingEnabled = true;
        try { LogService.Error("disk full", new IOException("boom")); }
        finally { LogService.LoggingEnabled = false; }
        // The log is written next to the settings file.
        var log = File.ReadAllText(Path.Combine(SettingsService.SettingsDir, "downloader.log"));
        Assert.Contains("[ERROR] disk full", log);
        Assert.Contains("boom", log);
        Assert.DoesNotContain("written while off", log);
    }

    [Fact]
    public void HistoryKeepsEachAddedDownload()
    {
        var at = new DateTime(2026, 12, 1, 10, 30, 0);
        HistoryService.Add(new DownloadHistoryItem { FileName = "a.gguf", Repository = "o/r", RepositoryUrl = "https://huggingface.co/o/r", FileSize = 42, DownloadedAt = at });
        // Single with a filter, because the history may hold other entries.
        var item = Assert.Single(HistoryService.Load(), h => h.FileName == "a.gguf");
        Assert.Equal(("o/r", 42L, at), (item.Repository, item.FileSize, item.DownloadedAt));
    }

    [Fact]
    public void TokenStoreRoundTripsAndGivesNullForAnUnreadableFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "auth.bin");
        var store = new AuthTokenStore(path, new ReversingProtector());
        // A store with no file yet gives null.
        Assert.Null(store.Load());

        var token = new AuthToken("access", "refresh", 12345, "alice");
        store.Save(token);
        // The access token does not appear as plain text in the saved bytes.
        Assert.DoesNotContain("access", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.Equal(token, store.Load());

        // Bytes that cannot be read back give null rather than an exception.
        File.WriteAllBytes(path, [1, 2, 3]);
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task ThrottleHoldsWritesToItsRateAndDoesNothingWhenOff()
    {
        var throttle = IoThrottle.Instance;
        try
        {
            // 2 MB/s at 50% busy is 1 MiB/s: 512 KiB in 64 KiB writes takes at least ~0.5 s.
            throttle.Configure(true, 50, 2);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (var i = 0; i < 8; i++)
                await throttle.WaitAsync(64 * 1024, CancellationToken.None);
            Assert.True(sw.Elapsed >= TimeSpan.FromMilliseconds(450), $"took {sw.Elapsed}");

            throttle.Configure(false, 50, 2);
            // When the throttle is off, even a 64 MiB write goes through at once: the returned
            // task is already complete.
            Assert.True(throttle.WaitAsync(64 * 1024 * 1024, CancellationToken.None).IsCompleted);
        }
        finally
        {
            // Back to off at full rate, the setting the other tests expect.
            throttle.Configure(false, 100, 0);
        }
    }

    [Fact]
    public void UrlParserTakesRepoUrlsAndRejectsOthers()
    {
        // Surrounding spaces and a trailing slash are accepted; the revision defaults to main and
        // the type to models.
        var plain = UrlParser.Parse(" https://huggingface.co/owner/repo/ ");
        Assert.Equal(("owner", "repo", "main", "models"), (plain!.Owner, plain.Repository, plain.Revision, plain.RepoType));
        Assert.Equal("v1.0", UrlParser.Parse("https://huggingface.co/owner/repo/tree/v1.0")!.Revision);

        // Rejected: a dataset URL with no owner, a query string, a ".." segment and plain http.
        Assert.Null(UrlParser.Parse("https://huggingface.co/datasets/repo"));
        Assert.Null(UrlParser.Parse("https://huggingface.co/owner/repo?x=1"));
        Assert.Null(UrlParser.Parse("https://huggingface.co/owner/.."));
        Assert.Null(UrlParser.Parse("http://huggingface.co/owner/repo"));
    }

    [Fact]
    public void FileTypesAndSelectionFollowTheFileGrid()
    {
        // A name with no extension gets the dash.
        Assert.Equal(["GGUF", "SafeTensors", "JSON", "—", "CKPT"],
            new[] { "m.Q4.gguf", "a/model.safetensors", "tokenizer.json", "LICENSE", "x.ckpt" }.Select(Formatters.GetFileType));

        var changes = 0;
        var file = new FileItemViewModel { FileName = "m.gguf", FilePath = "m.gguf", Size = 1536, FileType = "GGUF", Oid = "" };
        file.SetSelectionCallback(() => changes++);
        file.IsSelected = true;
        // Setting the same value again does not call back, so changes stays at 1.
        file.IsSelected = true;
        // 1536 bytes is 1536 / 1024 = 1.5 KB.
        Assert.Equal((1, "1.5 KB"), (changes, file.DisplaySize));
    }
}
