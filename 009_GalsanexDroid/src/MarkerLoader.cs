/*
 * Glide model loader that claims string models containing a marker scheme and builds a
 * MarkerDataFetcher for each. All the fetchers it creates share one MarkerBitmapGenerator.
 */
using System;
using System.Text.RegularExpressions;
using Android.Content;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Model;
using Bumptech.Glide.Signature;
using Java.IO;
using Java.Lang;
using Galsanex.Droid.Map;

namespace Galsanex.Droid
{
    internal sealed class MarkerLoader : Java.Lang.Object, IModelLoader
    {
        /// <summary>
        /// The pattern is unanchored and ignores case, so "marker:" may appear anywhere in the
        /// model string.
        /// </summary>
        private static readonly Regex HandlesMatcher = new Regex("marker:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private readonly MarkerBitmapGenerator _bitmapGenerator;
        private readonly Context _context;

        public MarkerLoader(Context context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _bitmapGenerator = new MarkerBitmapGenerator();
        }

        public ModelLoaderLoadData BuildLoadData(Java.Lang.Object model, int width, int height, Options options)
        {
            // The full model string, prefix included, goes to the fetcher and also serves as the
            // cache key, so identical marker options reuse the cached image.
            return new ModelLoaderLoadData(new ObjectKey(model), new MarkerDataFetcher(model.ToString(), _context, _bitmapGenerator));
        }

        public bool Handles(Java.Lang.Object model)
        {
            return HandlesMatcher.IsMatch(model.ToString());
        }
    }
}
