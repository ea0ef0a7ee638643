// Stand-in for the desktop sign-in (an interactive identity-provider sign-in that cannot run here):
// nobody can sign in, no token is ever handed out, and signing out only forgets the token cache.
using System;
using System.IO;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Services;

namespace Galsanex.Wpf.Services;

internal sealed class WpfAuthenticationService : IAuthenticationService
{
    public Task<(UserAccount, AzureAdToken)> AuthenticateInteractiveAsync() =>
        Task.FromException<(UserAccount, AzureAdToken)>(new InvalidOperationException("Sign-in is not available in this build."));

    /// <summary>
    /// No account is ever signed in, so there is no token to renew.
    /// </summary>
    public Task<AzureAdToken> GetTokenSilentAsync(string userId, bool showSignInFlowWhenUiRequired = false) =>
        Task.FromResult<AzureAdToken>(null);

    public Task LogoutUserAsync(string userId) => LogoutAllUsersAsync();

    public Task LogoutAllUsersAsync()
    {
        if (TokenCacheHelper.CacheFilePath != null && File.Exists(TokenCacheHelper.CacheFilePath))
        {
            File.Delete(TokenCacheHelper.CacheFilePath);
        }
        return Task.CompletedTask;
    }
}
