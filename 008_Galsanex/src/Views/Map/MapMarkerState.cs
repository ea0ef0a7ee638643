namespace Galsanex.Views.Map
{
    /// <summary>The state a map marker is drawn in; selected markers are drawn larger.</summary>
    public enum MapMarkerState
    {
        Normal,
        Standard,
        Selected,
        Start
    }
}
