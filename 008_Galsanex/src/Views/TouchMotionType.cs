namespace Galsanex.Views
{
    /// <summary>
    /// Phase of a touch on the map as the platform map reports it: a finger going down, moving,
    /// lifting (or the touch being cancelled), or any other motion the map only checks for features.
    /// </summary>
    public enum TouchMotionType
    {
        Start,
        Move,
        End,
        FeatureDetect
    }
}
