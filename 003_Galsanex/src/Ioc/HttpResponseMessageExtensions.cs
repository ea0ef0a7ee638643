/*
 * Throws for a non-success response just as EnsureSuccessStatusCode does, but first records the
 * status code on the exception through an always-false filter, so nothing is caught.
 */
using System.Net.Http;

namespace Galsanex.Ioc;

public static class HttpResponseMessageExtensions
{
    public static void EnsureSuccessStatusCodeOrPopulateExceptionWithStatusCode(this HttpResponseMessage httpResponseMessage)
    {
        try
        {
            httpResponseMessage.EnsureSuccessStatusCode();
        }
        catch(HttpRequestException ex) when(ex.SetStatusCode(httpResponseMessage.StatusCode))
        {
        }
    }
}
