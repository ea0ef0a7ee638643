/*
 * Azure AD sign-in contract: an interactive login yields account and token, later tokens come
 * silently per user, and logout works per user or for all.
 */
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.Services
{
    public interface IAuthenticationService
    {
        Task<(UserAccount, AzureAdToken)> AuthenticateInteractiveAsync();
        Task<AzureAdToken> GetTokenSilentAsync(string userId, bool showSignInFlowWhenUiRequired = false);
        Task LogoutUserAsync(string userId);
        Task LogoutAllUsersAsync();
    }
}
