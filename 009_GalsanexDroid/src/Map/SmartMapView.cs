/*
 * Extends the Google Maps MapView in two ways. It paints the surface color as its background once
 * created. It also lets one optional listener claim touch events before the map handles them. If
 * the listener intercepts a gesture, the rest of it reaches this view's OnTouchEvent, where the
 * listener gets the first chance again.
 */
using Android.Content;
using Android.Gms.Maps;
using Android.OS;
using Android.Views;

using FormsColor = Xamarin.Forms.Color;
using XamarinFormsToAndroidColorExtensions = Xamarin.Forms.Platform.Android.ColorExtensions;

namespace Galsanex.Droid.Map
{
    public sealed class SmartMapView : MapView
    {
        /// <summary>
        /// Only one listener is held; setting another replaces it, and null turns the hook off.
        /// </summary>
        private IOnInterceptTouchEventListener _onInterceptTouchEventListener;

        public SmartMapView(Context context)
            : base(context)
        {
        }

        public SmartMapView(Context context, GoogleMapOptions options)
            : base(context, options)
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The Forms surface color is converted to an Android color for the view background.
            SetBackgroundColor(XamarinFormsToAndroidColorExtensions.ToAndroid(ResourceKeys.SurfaceColor));
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            // Returning true takes the gesture from the map's child views.
            if (_onInterceptTouchEventListener != null && _onInterceptTouchEventListener.InterceptTouchEvent(ev))
            {
                return true;
            }

            return base.OnInterceptTouchEvent(ev);
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            if (_onInterceptTouchEventListener != null && _onInterceptTouchEventListener.OnTouchEvent(e))
            {
                return true;
            }

            return base.OnTouchEvent(e);
        }

        public void SetOnInterceptTouchEventListener(IOnInterceptTouchEventListener listener)
        {
            _onInterceptTouchEventListener = listener;
        }

        public interface IOnInterceptTouchEventListener
        {
            bool InterceptTouchEvent(MotionEvent ev);
            bool OnTouchEvent(MotionEvent ev);
        }
    }
}
