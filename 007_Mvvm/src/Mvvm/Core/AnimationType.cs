namespace Mvvm.Core
{
	/// <summary>
	/// Transition styles a view can be shown with.
	/// </summary>
	public enum AnimationType
	{
		Auto,
		None,
		SlideIn,
		SlideUp,
		FadeIn
	}
}
