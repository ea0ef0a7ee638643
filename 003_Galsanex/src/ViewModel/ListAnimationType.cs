namespace Galsanex.ViewModel;

/// <summary>
/// Enum for the type of animation to perform when loading a list
/// </summary>
public enum ListAnimationType
{
    /// <summary>
    /// None loads the list with no transition.
    /// </summary>
    None,

    SlideIn,

    SlideBack
}
