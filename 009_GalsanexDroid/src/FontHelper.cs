/*
 * Turns a Xamarin.Forms font family name into an Android Typeface at default size, and caches each
 * result by name in a process-wide concurrent dictionary.
 */
using System.Collections.Concurrent;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid
{
    public static class FontHelper
    {
        public static readonly ConcurrentDictionary<string, Typeface?> TypeFaces = new();

        public static Typeface? GetTypeface(string? fontFamily)
        {
            // A concurrent dictionary can't hold a null key, so a null family is resolved on every
            // call and never cached.
            if (fontFamily is null)
                return Font.OfSize(fontFamily, NamedSize.Default).ToTypeface();
            return TypeFaces.GetOrAdd(fontFamily, static family => Font.OfSize(family, NamedSize.Default).ToTypeface());
        }
    }
}
