/*
 * Glide factory that builds a new MarkerLoader, and with it a new bitmap generator, on each Build
 * call using the stored context; teardown has nothing to release.
 */
using Android.Content;
using Bumptech.Glide.Load.Model;
using Java.IO;
using Java.Lang;

namespace Galsanex.Droid
{
    internal sealed class MarkerLoaderFactory : Java.Lang.Object, IModelLoaderFactory
    {
        private readonly Context _context;

        public MarkerLoaderFactory(Context context)
        {
            _context = context;
        }

        public IModelLoader Build(MultiModelLoaderFactory unused)
        {
            return new MarkerLoader(_context);
        }

        public void Teardown()
        {
        }
    }
}
