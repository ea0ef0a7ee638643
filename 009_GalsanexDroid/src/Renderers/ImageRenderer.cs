/*
 * Fast image renderer whose one change is to run the CancelGlide extension on itself before base
 * disposal, while the native view still exists.
 */
using Galsanex.CustomControls;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Microsoft.Extensions.ObjectPool;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid.Renderers
{
    /// <summary>
    /// Uses Glide for image loading.
    /// </summary>
    public class ImageRenderer : Xamarin.Forms.Platform.Android.FastRenderers.ImageRenderer
    {
        public ImageRenderer(Context context)
            : base(context)
        {
        }

        protected override void Dispose(bool disposing)
        {
            this.CancelGlide();

            base.Dispose(disposing);
        }
    }
}
