/*
 * Attaches an HTTP status code to an HttpRequestException's Data under a fixed key and reads it
 * back.
 */
using System.Net;
using System.Net.Http;

namespace Galsanex.Ioc;

public static class HttpRequestExceptionExtensions
{
    private const string StatusCodeKeyName = "StatusCode";

    internal static bool SetStatusCode(this HttpRequestException httpRequestException, HttpStatusCode httpStatusCode)
    {
        httpRequestException.Data[StatusCodeKeyName] = httpStatusCode;
        // Always false, so a catch filter calling this records the code without catching anything.
        return false;
    }

    public static HttpStatusCode? GetStatusCode(this HttpRequestException httpRequestException)
    {
        return httpRequestException.Data.Count > 0
            ? (HttpStatusCode?)httpRequestException.Data[StatusCodeKeyName]
            : null;
    }
}
