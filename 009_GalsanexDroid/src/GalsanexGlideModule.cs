/*
 * Registers the app's two string-to-stream model loaders with Glide during setup. Both are
 * prepended, ahead of Glide's defaults, so marker and font icon strings are claimed before the
 * built-in string loaders see them.
 */
using Android.Content;
using Bumptech.Glide;
using Bumptech.Glide.Module;
using Bumptech.Glide.Load.Model;
using Java.IO;
using Java.Lang;
using Bumptech.Glide.Request;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using System;
using Bumptech.Glide.Load.Resource.Drawable;
using Galsanex.Droid.Map;

namespace Galsanex.Droid
{
    internal class GalsanexGlideModule : AppGlideModule
    {
        public override void RegisterComponents(Context context, Glide glide, Registry registry)
        {
            // Prepend: prepends the ModelLoader so that it has priority over the default ModelLoaders registered by Glide.
            registry.Prepend(
                Class.FromType(typeof(Java.Lang.String)),
                Class.FromType(typeof(InputStream)),
                new FontImageSourceLoaderFactory(context));
            // Because this factory is prepended after the font icon factory, it ends up first, so
            // marker loaders are consulted before font icon loaders.
            registry.Prepend(
                Class.FromType(typeof(Java.Lang.String)),
                Class.FromType(typeof(InputStream)),
                new MarkerLoaderFactory(context));
        }
    }
}
