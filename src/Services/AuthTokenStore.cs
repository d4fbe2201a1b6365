using System;
using System.IO;
using System.Text.Json;

namespace HuggingFaceDownloader.Services
{
    /// <summary>
    /// Keeps the signed-in token on disk as protected JSON, so the session survives a restart.
    /// </summary>
    public sealed class AuthTokenStore
    {
        public static string DefaultPath { get; } = Path.Combine(SettingsService.SettingsDir, "auth.bin");

        private readonly string _path;
        private readonly ISecretProtector _protector;

        public AuthTokenStore(string path, ISecretProtector protector)
        {
            _path = path;
            _protector = protector;
        }

        /// <summary>Failures are logged and swallowed; the session then lasts until the program closes.</summary>
        public void Save(AuthToken token)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllBytes(_path, _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(token)));
            }
            catch (Exception ex)
            {
                LogService.Warn("Auth: token could not be saved: " + ex.Message);
            }
        }

        /// <summary>Null when there is no file, or it can't be read or unprotected.</summary>
        public AuthToken? Load()
        {
            try
            {
                if (!File.Exists(_path))
                    return null;
                return JsonSerializer.Deserialize<AuthToken>(_protector.Unprotect(File.ReadAllBytes(_path)));
            }
            catch (Exception ex)
            {
                LogService.Warn("Auth: saved token could not be read: " + ex.Message);
                return null;
            }
        }
    }
}
