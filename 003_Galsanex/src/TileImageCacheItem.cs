/*
 * Holds an image buffer together with the time at which it expires.
 */
using System;

namespace Galsanex
{
    public class TileImageCacheItem
    {
        public byte[] Buffer { get; set; }
        public DateTime Expiration { get; set; }
    }
}
