/*
 * Supplies image loading for Xamarin.Forms on Android. Font glyph sources go to the stock
 * FontImageSourceHandler, and every other source goes to the LoadViaGlide extensions, which either
 * produce a Bitmap or load straight into an ImageView.
 */
using Galsanex.CustomControls;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Widget;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.FastRenderers;

namespace Galsanex.Droid.Renderers
{
    /// <summary>
    /// Preserve keeps every member of this class from being stripped by the Xamarin linker.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ImageViewHandler : Xamarin.Forms.Platform.Android.IImageViewHandler
    {
        private readonly FontImageSourceHandler _fontImageSourceHandler = new FontImageSourceHandler();

        public async Task<Bitmap> LoadImageAsync(
            ImageSource source, Context context, CancellationToken token = default(CancellationToken))
        {
            if (source is FontImageSource)
            {
                return await _fontImageSourceHandler.LoadImageAsync(source, context, token).ConfigureAwait(false);
            }

            // Every source that is not a FontImageSource takes this path.
            return await source.LoadViaGlide(context, token);
        }

        public async Task LoadImageAsync(
            ImageSource source, ImageView imageView, CancellationToken token = default(CancellationToken))
        {
            await imageView.LoadViaGlide(source, token).ConfigureAwait(false);
        }
    }
}
