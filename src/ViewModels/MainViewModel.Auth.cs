/*
 * Sets up sign-in for the view model: an auth service, a saved-token store encrypted with DPAPI,
 * and a coordinator that the download service calls when a download needs authentication.
 */
using HuggingFaceDownloader.Infrastructure;
using HuggingFaceDownloader.Services;

namespace HuggingFaceDownloader.ViewModels;
public partial class MainViewModel
{
    private HuggingFaceAuthService? _authService;
    private AuthCoordinator? _authCoordinator;

    /// <summary>
    /// Needs _api and _downloadService already built, so the constructor calls this last.
    /// </summary>
    private void InitAuth()
    {
        _authService = new HuggingFaceAuthService();
        var store = new AuthTokenStore(AuthTokenStore.DefaultPath, new DpapiSecretProtector());
        _authCoordinator = new AuthCoordinator(_api, _authService, store, new WpfAuthPrompt());

        _downloadService.AuthRequiredHandler = _authCoordinator.HandleAsync;
        _authCoordinator.RestoreSavedSession();
    }
}
