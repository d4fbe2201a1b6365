/*
 * Names the kinds of sign-in failure, including an unavailable browser flow.
 */
namespace HuggingFaceDownloader.Services
{
    public enum AuthFailure
    {
        Failed,
        Denied,
        Expired,
        Network,
        NotConfigured,
        BrowserFlowUnavailable
    }
}
