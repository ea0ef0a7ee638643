/*
 * Flags exceptions whose message or type name suggests a network failure.
 */
using System;


namespace Galsanex.Utils
{
    public static class NetworkUtils
    {
        public static bool IsJavaNetworkException(this Exception ex)
        {
            // Null returns false; only the "connect" check ignores case, so "hostname" and " host"
            // must match exactly.
            return ex != null && (ex.Message.Contains("hostname") || ex.GetType().Name.Contains("UnknownHost") || ex.Message.Contains(" host") || ex.Message.ToLower().Contains("connect"));
        }
    }
}
