/*
 * Answers to a sync failure; NotSet, value 0, is the default.
 */
namespace Galsanex.Data
{
    internal enum SyncFailureUserResponse
    {
        NotSet,
        DiscardAll,
        RetryAll,
        Abort
    }
}
