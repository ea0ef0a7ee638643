/*
 * Coordinate system menu entry with srid -1, the Other label and a map-marker icon.
 */
using Galsanex.Properties;

namespace Galsanex.ViewModel.Configuration;

public class SearchCoordinateSystemsItem : CoordinateSystemItem
{
    public SearchCoordinateSystemsItem() : base(-1, StringResources.CoordSystem_Other, Galsanex.Model.AppIcon.MapMarkerOutline)
    {

    }
}
