using Galsanex.Model;
using Galsanex.Services;

namespace Galsanex.SyncService;

/// <summary>
/// Stand-in for sign-in in the sync service: the service has no window to sign in with and keeps no
/// sign-in session, so it has no sign-in token. Users sign in with the Galsanex app; the service
/// syncs with the licence tokens the app stored for them.
/// </summary>
internal sealed class BackgroundAuthenticationService : IAuthenticationService
{
	public Task<(UserAccount, AzureAdToken)> AuthenticateInteractiveAsync()
	{
		throw new InvalidOperationException("The background sync service cannot sign in: sign in with the Galsanex app");
	}

	public Task<AzureAdToken> GetTokenSilentAsync(string userId, bool showSignInFlowWhenUiRequired = false)
	{
		return Task.FromResult<AzureAdToken>(null);
	}

	/// <summary>
	/// The service holds no session, so there is nothing to sign out of here.
	/// </summary>
	public Task LogoutUserAsync(string userId) => Task.CompletedTask;

	public Task LogoutAllUsersAsync() => Task.CompletedTask;
}
