// Stand-in for Xamarin.CommunityToolkit: the options of a snack bar (what a platform snack bar shows).
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views.Options
{
    public class MessageOptions
    {
        public string Message { get; set; }

        public Color Foreground { get; set; } = Color.Default;
    }

    public class SnackBarActionOptions
    {
        public string Text { get; set; }

        public Func<Task> Action { get; set; }

        public Color ForegroundColor { get; set; } = Color.Default;

        public Color BackgroundColor { get; set; } = Color.Default;
    }

    public class SnackBarOptions
    {
        public MessageOptions MessageOptions { get; set; } = new();

        public IEnumerable<SnackBarActionOptions> Actions { get; set; } = Array.Empty<SnackBarActionOptions>();

        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(3);

        public Color BackgroundColor { get; set; } = Color.Default;
    }
}
