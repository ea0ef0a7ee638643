/*
 * Glide model loader that claims string models carrying a font icon or app icon scheme and hands
 * each one to a FontImageSourceDataFetcher, keyed by the model itself.
 */
using System;
using System.Text.RegularExpressions;
using Android.Content;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Model;
using Bumptech.Glide.Signature;
using Java.IO;
using Java.Lang;

namespace Galsanex.Droid
{
    internal sealed class FontImageSourceLoader : Java.Lang.Object, IModelLoader
    {
        /// <summary>
        /// The pattern is unanchored and ignores case, so the scheme may appear anywhere in the
        /// string.
        /// </summary>
        private static readonly Regex HandlesMatcher = new Regex("fonticon:|appicon:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private readonly Context _context;

        public FontImageSourceLoader(Context context)
        {
            _context = context ?? throw new System.ArgumentNullException(nameof(context));
        }

        public ModelLoaderLoadData BuildLoadData(Java.Lang.Object model, int width, int height, Options options)
        {
            // Keying the cache on the model means identical strings share one cached result;
            // width, height and options are ignored.
            return new ModelLoaderLoadData(new ObjectKey(model), new FontImageSourceDataFetcher(model.ToString(), _context));
        }

        public bool Handles(Java.Lang.Object model)
        {
            return HandlesMatcher.IsMatch(model.ToString());
        }
    }
}
