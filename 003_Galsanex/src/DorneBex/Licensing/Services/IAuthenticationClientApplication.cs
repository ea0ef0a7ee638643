using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace DorneBex.Licensing.Services
{
    /// <summary>
    /// The sign-in client: acquires identity tokens interactively or from its cache, and lists and
    /// removes the accounts it knows.
    /// </summary>
    public interface IAuthenticationClientApplication
    {
        Task<AuthenticationResult> AcquireTokenInteractive(string[] azureAdB2CScopes, string? emailLoginHint = null);

        Task<AuthenticationResult> AcquireTokenSilent(string[] azureAdB2CScopes, IAccount account);

        Task<IEnumerable<IAccount>> GetAccountsAsync();

        Task<IAccount?> GetAccountAsync(string identifier);

        Task RemoveAsync(IAccount account);
    }
}
