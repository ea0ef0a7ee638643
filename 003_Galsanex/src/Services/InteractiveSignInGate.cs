using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;

namespace Galsanex.Services;

/// <summary>
/// Decides whether the interactive Microsoft sign-in UI may be shown and what happens when it is needed but
/// can not be.
///
/// The refusal is remembered, and the sign-in is offered again when Galsanex returns to the foreground.
/// </summary>
public sealed class InteractiveSignInGate
{
    private readonly IInteractiveSignInHost _host;
    private readonly Func<Task> _promptAgain;
    private readonly Microsoft.Extensions.Logging.ILogger<InteractiveSignInGate> _logger;

    /// <summary>
    /// This is 1 while a background refusal is waiting to be offered again, and 0 otherwise. It is
    /// changed only through Interlocked, so a foreground event and a sign-in call never both claim
    /// it.
    /// </summary>
    private int _signInRefused;

    public InteractiveSignInGate(IInteractiveSignInHost host, Func<Task> promptAgain, ILogger<InteractiveSignInGate> logger)
    {
        _host = host;
        _promptAgain = promptAgain;
        _logger = logger;
        // The handler is never unsubscribed, so the host keeps this gate reachable for as long as
        // the host lives.
        _host.Foregrounded += (_, _) => this.PromptAgainIfSignInWasRefused();
    }

    /// <summary>
    /// Runs <paramref name="showSignIn"/> (the interactive Microsoft account sign-in) only when a sign-in can
    /// be presented.
    /// </summary>
    /// <typeparam name="T">The type of the returned cloud access.</typeparam>
    /// <param name="showSignIn">The sign-in that requires user interaction.</param>
    /// <returns>The cloud access produced by the sign-in.</returns>
    public async Task<T> RunIfPresentableAsync<T>(Func<Task<T>> showSignIn)
    {
        if (await _host.CanPresentSignInAsync())
        {
            return await showSignIn();
        }

        _logger.LogWarning("Sign-in is needed but Galsanex is in the background; it will be offered when the app is opened");
        // The flag is set before the second check, so a foreground event arriving in between still
        // finds it and offers the sign-in.
        Interlocked.Exchange(ref _signInRefused, 1);

        if (await _host.CanPresentSignInAsync())
        {
            // Foregrounding may have happened while the state above was checked; do not leave the sign-in unoffered.
            this.PromptAgainIfSignInWasRefused();
        }

        // The caller always gets a cancellation error here, even when the sign-in was just offered
        // again. That offer runs separately.
        throw new MsalClientException(MsalError.AuthenticationCanceledError, "Sign-in is needed, but Galsanex is in the background and cannot show the sign-in screen.");
    }

    private void PromptAgainIfSignInWasRefused()
    {
        // Only one refusal is remembered, so the sign-in is offered a single time per foregrounding,
        // even if foregrounding is reported more than once.
        if (Interlocked.Exchange(ref _signInRefused, 0) == 0)
        {
            return;
        }

        _logger.LogInformation("Galsanex is in the foreground; offering the sign-in that was refused in the background");

        // The prompt is not awaited. Only a fault is logged, so a failed prompt does not go
        // unobserved.
        _ = _promptAgain()
            .ContinueWith(
                t => _logger.LogError(t.Exception, "Failed to offer sign-in after returning to the foreground"),
                TaskContinuationOptions.OnlyOnFaulted);
    }
}
