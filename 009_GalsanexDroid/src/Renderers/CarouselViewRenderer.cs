/*
 * Wraps the Xamarin.Forms carousel renderer so that, after disposal, item decorations handed to it
 * are disposed instead of attached, and its layout manager reads as null. Before disposal, every
 * call passes straight to the base renderer.
 */
using Android.Content;
using AndroidX.RecyclerView.Widget;
using Android.Runtime;

namespace Galsanex.Droid.Renderers
{
    public class CarouselViewRenderer : Xamarin.Forms.Platform.Android.CarouselViewRenderer
    {
        /// <summary>
        /// Set only by Dispose(true); a finalizer-driven Dispose(false) leaves it false.
        /// </summary>
        private bool _disposed;

        public CarouselViewRenderer(Context context)
            : base(context)
        {
        }

        public override void AddItemDecoration(RecyclerView.ItemDecoration decor)
        {
            if (_disposed)
            {
                decor.Dispose();

                return;
            }

            base.AddItemDecoration(decor);
        }

        public override void AddItemDecoration(RecyclerView.ItemDecoration decor, int index)
        {
            if (_disposed)
            {
                decor.Dispose();

                return;
            }

            base.AddItemDecoration(decor, index);
        }

        public override RecyclerView.LayoutManager GetLayoutManager()
        {
            // Null after disposal, so callers get no layout manager from a torn-down view.
            return _disposed ? null : base.GetLayoutManager();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposed = true;
            }

            // Xamarin.Forms CarouselViewRenderer.OnElementChanged only disposes of the
            // old ItemDecorator if it is not null which results in a memory leak on this
            // View as it returns null.

            base.Dispose(disposing);
        }
    }
}
