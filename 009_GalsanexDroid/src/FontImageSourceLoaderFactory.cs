/*
 * Glide factory that builds a new FontImageSourceLoader on each Build call, sharing the stored
 * context; teardown has nothing to release.
 */
using Android.Content;
using Bumptech.Glide.Load.Model;
using Java.IO;
using Java.Lang;

namespace Galsanex.Droid
{
    internal sealed class FontImageSourceLoaderFactory : Java.Lang.Object, IModelLoaderFactory
    {
        private readonly Context _context;

        public FontImageSourceLoaderFactory(Context context)
        {
            // The context is not null-checked here, so a null context only surfaces when Build
            // constructs the loader and it throws.
            _context = context;
        }

        public IModelLoader Build(MultiModelLoaderFactory unused)
        {
            return new FontImageSourceLoader(_context);
        }

        public void Teardown()
        {
        }
    }
}
