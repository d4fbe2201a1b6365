using System.Security.Cryptography;
using HuggingFaceDownloader.Services;

namespace HuggingFaceDownloader.Infrastructure;

/// <summary>
/// User-bound protection (CurrentUser), plus an app-specific entropy
/// so the blob only decrypts inside this application.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Changing this entropy makes every blob saved with the old value fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy =
        "HuggingFaceDownloader.auth.v1"u8.ToArray();

    public byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Throws if the blob was protected for another Windows user or with other entropy.
    /// </summary>
    public byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}
