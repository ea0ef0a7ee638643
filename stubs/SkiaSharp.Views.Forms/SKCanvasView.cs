// Stand-in for SkiaSharp.Views.Forms: SKCanvasView draws into a SkiaSharp raster surface of its own size
// (no platform view shows it); InvalidateSurface repaints it through PaintSurface/OnPaintSurface.
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        public static readonly BindableProperty IgnorePixelScalingProperty =
            BindableProperty.Create(nameof(IgnorePixelScaling), typeof(bool), typeof(SKCanvasView), false,
                propertyChanged: (b, o, n) => ((SKCanvasView)b).InvalidateSurface());

        private SKSurface _surface;
        private SKImageInfo _info;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public bool IgnorePixelScaling
        {
            get => (bool)GetValue(IgnorePixelScalingProperty);
            set => SetValue(IgnorePixelScalingProperty, value);
        }

        /// <summary>The size in pixels of the surface last drawn.</summary>
        public SKSize CanvasSize => new(_info.Width, _info.Height);

        /// <summary>Redraws the view now at its current size.</summary>
        public void InvalidateSurface()
        {
            // The surface is always Width by Height rounded up, whatever IgnorePixelScaling holds;
            // in SkiaSharp, a false IgnorePixelScaling sizes it in device pixels, scaled by the
            // screen density.
            var width = (int)Math.Ceiling(Width);
            var height = (int)Math.Ceiling(Height);
            if (width <= 0 || height <= 0)
            {
                return;
            }

            if (_surface == null || _info.Width != width || _info.Height != height)
            {
                _surface?.Dispose();
                _info = new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
                _surface = SKSurface.Create(_info);
            }

            _surface.Canvas.Clear(SKColors.Transparent);
            OnPaintSurface(new SKPaintSurfaceEventArgs(_surface, _info));
            _surface.Canvas.Flush();
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            InvalidateSurface();
        }
    }
}
