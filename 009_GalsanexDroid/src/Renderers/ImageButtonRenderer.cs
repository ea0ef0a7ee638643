/*
 * Image button renderer whose one change is to run the CancelGlide extension on itself before base
 * disposal, so that extension acts while the native view still exists.
 */
using Android.Content;
using AndroidX.AppCompat.Widget;
using Android.Runtime;
using Android.Views;
using Galsanex.CustomControls;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;
using static Android.Views.View;

namespace Galsanex.Droid.Renderers
{
    public class ImageButtonRenderer : Xamarin.Forms.Platform.Android.ImageButtonRenderer
    {
        public ImageButtonRenderer(Context context)
            : base(context)
        { }

        protected override void Dispose(bool disposing)
        {
            this.CancelGlide();

            base.Dispose(disposing);
        }
    }
}
