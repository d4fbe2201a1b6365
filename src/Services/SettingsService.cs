using System;
using System.IO;
using System.Text.Json;
using HuggingFaceDownloader.Models;

namespace HuggingFaceDownloader.Services
{
    // Let System.Text.Json handle serialization
    public static class SettingsService
    {
        /// <summary>
        /// Settings live under the per-user local app data folder; the window-layout file shares
        /// this folder.
        /// </summary>
        internal static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HuggingFaceDownloader"
        );

        private static readonly string SettingsPath = Path.Combine(SettingsDir, "settings.json");

        /// <summary>
        /// Never throws: a missing, unreadable or malformed file yields default settings, and only
        /// a read or parse failure is logged.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    string json = File.ReadAllText(SettingsPath);
                    // A JSON literal null deserializes to null, so fall back to defaults rather
                    // than returning null.
                    var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                    // A file that still carries the old plaintext token fields is rewritten
                    // right away, so the next load sees the current form.
                    if (HasLegacyTokenFields(json))
                    {
                        // Save writes the settings as the current model serializes them, so
                        // properties the model lacks are dropped from the file.
                        Save(settings);
                    }
                    return settings;
                }
            }
            catch (Exception ex)
            {
                LogFailure("load", ex);
            }
            return new AppSettings();
        }

        // True when settings.json carries the old plaintext token fields (Token/UseToken).
        private static bool HasLegacyTokenFields(string json)
        {
            // Any parse failure counts as "no legacy fields", so a corrupt file never triggers a
            // rewrite from here.
            try
            {
                using var doc = JsonDocument.Parse(json);
                // A top-level array or scalar cannot hold named fields.
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.NameEquals("Token") || prop.NameEquals("UseToken"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // unreadable/partial JSON — nothing legacy to migrate
            }
            return false;
        }

        /// <summary>
        /// Failures are logged and swallowed; callers get no signal that the write did not happen.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Overwrites in place, so a crash mid-write can leave a partial file, which Load
                // then treats as defaults.
                File.WriteAllText(SettingsPath, json);
            }
            catch (Exception ex)
            {
                LogFailure("save", ex);
            }
        }

        // A settings load/save failure would otherwise leave no trace; append it to
        // crash.log in the settings folder.
        private static void LogFailure(string op, Exception ex)
        {
            try
            {
                // The folder may not exist yet if the very first Save is what failed.
                Directory.CreateDirectory(SettingsDir);
                File.AppendAllText(Path.Combine(SettingsDir, "crash.log"),
                    $"\n===== {DateTime.Now:O} settings {op} failed =====\n{ex}\n");
            }
            catch
            {
                // logging is best-effort; never let the log path itself throw
            }
        }
    }
}
