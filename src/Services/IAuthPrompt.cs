using System.Threading.Tasks;
using HuggingFaceDownloader.Models;

namespace HuggingFaceDownloader.Services
{
    /// <summary>UI prompts the download queue needs for auth/consent (MVVM: the queue service has no UI).</summary>
    public interface IAuthPrompt
    {
        /// <summary>Show the sign-in dialog. Null = user cancelled.</summary>
        Task<AuthToken?> LoginAsync(HuggingFaceAuthService auth, string? repoUrl);

        /// <summary>Ask the user to accept the repo's terms on the repo page.
        /// True = the user wants a retry.</summary>
        Task<bool> AcceptTermsAsync(string? repoUrl, string? userName);
    }
}
