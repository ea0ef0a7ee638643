/*
 * Marker visual for an editable vertex, which adds nothing to the base MarkerVisual behaviour.
 */
using Android.Gms.Maps.Model;
using Galsanex.ViewModel.Map;

namespace Galsanex.Droid.Map
{
    internal class EditableVertexMarkerVisual : MarkerVisual
    {
        public EditableVertexMarkerVisual(MarkerOptions options)
            : base(options)
        {
        }
    }
}
