using System;
using Galsanex.Exceptions;
using Microsoft.Identity.Client;

namespace Galsanex.Services;

/// <summary>
/// Sorts token failures: those that no retry mends because the user has to sign in again.
/// </summary>
public static class AuthorizationFailure
{
    public static bool IsNonRetryable(Exception ex)
        => ex is InvalidRefreshTokenException or InvalidSubscriptionException or NoActiveUserException or MsalUiRequiredException
           || (ex.InnerException != null && IsNonRetryable(ex.InnerException));
}
