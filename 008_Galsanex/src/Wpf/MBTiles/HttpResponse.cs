/*
 * Carries a downloaded tile's bytes, which may be null, together with the response's Cache-Control
 * max-age.
 */
using System;

namespace Galsanex.Wpf.MBTiles
{
    internal class HttpResponse
    {
        public HttpResponse(byte[] buffer, TimeSpan? maxAge)
        {
            Buffer = buffer;
            MaxAge = maxAge;
        }

        public byte[] Buffer { get; }
        public TimeSpan? MaxAge { get; }
    }
}
