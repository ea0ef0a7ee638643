using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Galsanex.Themes
{
    /// <summary>
    /// Sent when the advanced-mode line of the About page is tapped; carries the view model the tap
    /// came from.
    /// </summary>
    public sealed class ActiveModeChangedMessage : ValueChangedMessage<object>
    {
        public ActiveModeChangedMessage(object value) : base(value)
        {
        }
    }
}
