/*
 * Wraps an authentication client so that interactive token acquisition runs through the sign-in
 * gate. Silent acquisition, account lookups and account removal go directly to the inner client.
 */
using DorneBex.Licensing.Services;
using DorneBex.Licensing.Services.Interfaces;
using Microsoft.Identity.Client;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galsanex.Services;

/// <summary>
/// Runs interactive token acquisition through the <see cref="InteractiveSignInGate"/>; every
/// other call is passed straight to the inner client.
/// </summary>
public sealed class SignInGatedAuthenticationClient : IAuthenticationClientApplication
{
    private readonly IAuthenticationClientApplication _inner;
    private readonly InteractiveSignInGate _signInGate;

    /// <summary>
    /// Both collaborators are stored exactly as they are given.
    /// </summary>
    public SignInGatedAuthenticationClient(IAuthenticationClientApplication inner, InteractiveSignInGate signInGate)
    {
        _inner = inner;
        _signInGate = signInGate;
    }

    public Task<AuthenticationResult> AcquireTokenInteractive(string[] azureAdB2CScopes, string? emailLoginHint = null)
    {
        // The inner call is wrapped in a lambda so that the gate decides whether and when the
        // interactive acquisition starts.
        return _signInGate.RunIfPresentableAsync(() => _inner.AcquireTokenInteractive(azureAdB2CScopes, emailLoginHint));
    }

    public Task<AuthenticationResult> AcquireTokenSilent(string[] azureAdB2CScopes, IAccount account)
    {
        // Silent acquisition shows no interface, so it bypasses the gate.
        return _inner.AcquireTokenSilent(azureAdB2CScopes, account);
    }

    public Task<IEnumerable<IAccount>> GetAccountsAsync()
    {
        return _inner.GetAccountsAsync();
    }

    public Task<IAccount?> GetAccountAsync(string identifier)
    {
        return _inner.GetAccountAsync(identifier);
    }

    public Task RemoveAsync(IAccount account)
    {
        return _inner.RemoveAsync(account);
    }
}
