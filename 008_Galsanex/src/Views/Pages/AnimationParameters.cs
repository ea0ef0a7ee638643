using Xamarin.Forms;

namespace Galsanex.Views.Pages
{
    /// <summary>
    /// Karakterize model animation parameters.
    /// </summary>
    /// <param name="DurationIn">Ingoing model animation duration.</param>
    /// <param name="DurationOut">Outgoing model animation duration.</param>
    /// <param name="EasingIn">Ingoing model animation easing function.</param>
    /// <param name="EasingOut">Outgoing model animation easing function.</param>
    public record AnimationParameters(
        uint DurationIn,
        uint DurationOut,
        Easing EasingIn,
        Easing EasingOut);
}
