using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using HuggingFaceDownloader.History.Models;
using HuggingFaceDownloader.Services;

namespace HuggingFaceDownloader.History
{
    /// <summary>
    /// The download history, kept in history.json beside settings.json. Like SettingsService it
    /// never throws: failures are logged and a missing or broken file reads as empty.
    /// </summary>
    public static class HistoryService
    {
        private static readonly object Sync = new();
        private static readonly string HistoryPath = Path.Combine(SettingsService.SettingsDir, "history.json");

        public static void Add(DownloadHistoryItem item)
        {
            lock (Sync)
            {
                try
                {
                    // Load takes the same lock again, which is allowed because C# locks are
                    // reentrant. Holding the lock around the read, add and write keeps concurrent
                    // Adds from losing entries.
                    var items = Load();
                    items.Add(item);
                    Directory.CreateDirectory(SettingsService.SettingsDir);
                    // The whole list is rewritten on every add.
                    File.WriteAllText(HistoryPath, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch (Exception ex)
                {
                    LogService.Warn("History save failed: " + ex.Message);
                }
            }
        }

        public static List<DownloadHistoryItem> Load()
        {
            lock (Sync)
            {
                try
                {
                    if (File.Exists(HistoryPath))
                        return JsonSerializer.Deserialize<List<DownloadHistoryItem>>(File.ReadAllText(HistoryPath)) ?? [];
                }
                catch (Exception ex)
                {
                    LogService.Warn("History load failed: " + ex.Message);
                }
                return [];
            }
        }
    }
}
