/*
 * Internal to its assembly; NotSet is 0, the value before any response is chosen.
 */
namespace Galsanex.Services;

internal enum SyncFailureUserResponse
{
    NotSet,
    DiscardAll,
    RetryAll,
    Abort
}
