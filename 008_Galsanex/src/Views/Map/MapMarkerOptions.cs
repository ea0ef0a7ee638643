/*
 * Holds the shared color, scale, state and theme for marker rendering options. Parsing a string
 * tries each subtype's parser in a fixed order.
 */
using Galsanex.ViewModel.Map;
using Xamarin.Forms;
using AppTheme = Xamarin.Essentials.AppTheme;

namespace Galsanex.Views.Map;

// Purpose:     The "view" options that control how symbols are rendered when map "content" is displayed.
// --------------------------------------------------------------------------------------------------------------------------------
public abstract record MapMarkerOptions(Color Color, double? Scale, MapMarkerState State, AppTheme Theme)
{
    /// <summary>
    /// Order is placemark, icon, label, graticule label, cluster; the first parser that accepts the
    /// string wins, so input accepted by two parsers resolves to the earlier one. If none accept
    /// it, options is null and the result is false.
    /// </summary>
    public static bool TryDeserialize(string serialized, out MapMarkerOptions? options)
    {
        if (PlacemarkMapMarkerOptions.TryDeserialize(serialized, out var placemarkOptions))
        {
            options = placemarkOptions;
            return true;
        }

        if (IconMapMarkerOptions.TryDeserialize(serialized, out var markerOptions))
        {
            options = markerOptions;
            return true;
        }

        if (LabelMapMarkerOptions.TryDeserialize(serialized, out var labelOptions))
        {
            options = labelOptions;
            return true;
        }

        if (GraticuleLabelMapMarkerOptions.TryDeserialize(serialized, out var graticuleOptions))
        {
            options = graticuleOptions;
            return true;
        }

        if (ClusterMapMarkerOptions.TryDeserialize(serialized, out var clusterOptions))
        {
            options = clusterOptions;
            return true;
        }

        options = null;
        return false;
    }

    /// <summary>
    /// The base returns an empty string; subtypes override it to produce text their own
    /// TryDeserialize accepts.
    /// </summary>
    public virtual string Serialize() => string.Empty;
}
