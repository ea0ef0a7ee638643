/*
 * Outcome of a logout; Failed is set explicitly to zero, the default.
 */
namespace Galsanex.Subscription
{
    public enum LogoutLevel
    {
        Failed = 0,
        RemoteAndLocal,
        LocalOnly
    }
}
