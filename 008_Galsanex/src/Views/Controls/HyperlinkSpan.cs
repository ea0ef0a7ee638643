using Xamarin.Essentials;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// A span of text that opens its <see cref="Url"/> (a web, mail or phone address) through the
    /// system launcher when tapped.
    /// </summary>
    public class HyperlinkSpan : Span
    {
        public static readonly BindableProperty UrlProperty = BindableProperty.Create(nameof(Url), typeof(string), typeof(HyperlinkSpan), null);

        public HyperlinkSpan()
        {
            TextDecorations = TextDecorations.Underline;
            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    if (!string.IsNullOrWhiteSpace(Url))
                    {
                        await Launcher.OpenAsync(Url);
                    }
                })
            });
        }

        public string Url
        {
            get => (string)GetValue(UrlProperty);
            set => SetValue(UrlProperty, value);
        }
    }
}
