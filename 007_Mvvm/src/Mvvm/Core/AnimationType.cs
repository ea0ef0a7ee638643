/*
 * Lists the named animation styles a transition can use. Auto is first, so it is the default
 * value, zero.
 */
namespace Mvvm.Core
{
	public enum AnimationType
	{
		Auto,
		None,
		SlideIn,
		SlideUp,
		FadeIn,
		DialogFade,
		DoNothing,
		Expand,
		Fade,
		FadeInOut,
		FlipUpAnimation,
		Modal,
		ModalSlide,
		Navigation,
		NoAnimation,
		Original,
		Overlay,
		Popup,
		Present,
		Push,
		Right,
		Slide,
		SlideBottomToTop,
		SlideDown,
		SlideInAndOut,
		SlideLeftToRight,
	}
}
