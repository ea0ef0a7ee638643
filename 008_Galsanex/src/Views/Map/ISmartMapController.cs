using System.Collections.Generic;
using Galsanex.ViewModel.Map;
using Xamarin.Forms.Maps;
using AppTheme = Xamarin.Essentials.AppTheme;

namespace Galsanex.Views.Map
{
    /// <summary>
    /// What the platform map renderer reports back to its <see cref="SmartMap"/>: taps, touches,
    /// clicks, viewport changes, scale, theme, loading state and readiness.
    /// </summary>
    public interface ISmartMapController
    {
        void SendClusterTapped(IEnumerable<ScreenGeometryViewModel> geometries);

        void SendGeometryTapped(ScreenGeometryViewModel geometry);

        void SendMapTouch(MapTouchEventArgs e);

        void SendMapClicked(MapClickedEventArgs args);

        void UpdateScale(MapScale scale);

        void UpdateTheme(AppTheme theme);

        void SendUserChangedViewport();

        void SendViewportChanged();

        void UpdateIsLoading(bool loading);

        void SendMapReady();
    }
}
