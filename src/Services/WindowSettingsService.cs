/*
 * Stores window settings as indented JSON in window-settings.json under the user's local
 * application data folder. Load returns defaults when the file is missing, unreadable or
 * deserialises to null. Save swallows every error, so neither call throws to its caller.
 */
using System;
using System.IO;
using System.Text.Json;
using HuggingFaceDownloader.Models;

namespace HuggingFaceDownloader.Services
{
    public static class WindowSettingsService
    {
        private static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HuggingFaceDownloader"
        );

        private static readonly string SettingsPath = Path.Combine(SettingsDir, "window-settings.json");

        public static WindowSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // A file holding a literal JSON null deserialises to null, which also falls
                    // back to defaults.
                    return JsonSerializer.Deserialize<WindowSettings>(json) ?? new WindowSettings();
                }
            }
            catch
            {
                // ignore and return defaults
            }
            return new WindowSettings();
        }

        public static void Save(WindowSettings settings)
        {
            try
            {
                // Creates the folder on the first save; the call does nothing when the folder
                // already exists.
                Directory.CreateDirectory(SettingsDir);
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Each save rewrites the whole file.
                File.WriteAllText(SettingsPath, json);
            }
            catch
            {
                // ignore save errors
            }
        }
    }
}
