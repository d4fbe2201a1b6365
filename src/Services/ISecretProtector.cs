/*
 * Declares a two-way byte transform that protects and restores secret data.
 */
namespace HuggingFaceDownloader.Services
{
    public interface ISecretProtector
    {
        byte[] Protect(byte[] data);
        byte[] Unprotect(byte[] data);
    }
}
