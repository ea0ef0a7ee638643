/*
 * The Icon, IconColor and IconSize bindable properties each push their new value into one
 * AppIconImageSource, which is set once as the image's Source. Changes therefore update the
 * existing source rather than replacing it.
 */
using Galsanex.Model;
using Xamarin.Forms;

namespace Galsanex.Views
{
    /// <summary>An image showing an <see cref="AppIcon"/> glyph in a color and size.</summary>
    public class AppIconView : Image
    {
        public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(AppIcon), typeof(AppIconView), AppIcon.None, propertyChanged: (b, o, n) => ((AppIconView)b)._source.Icon = (AppIcon)n);

        public static readonly BindableProperty IconColorProperty = BindableProperty.Create(nameof(IconColor), typeof(Color), typeof(AppIconView), Color.Default, propertyChanged: (b, o, n) => ((AppIconView)b)._source.Color = (Color)n);

        /// <summary>
        /// propertyChanged does not fire for the default value, so _source sets its own Size to the
        /// same 24 to begin with.
        /// </summary>
        public static readonly BindableProperty IconSizeProperty = BindableProperty.Create(nameof(IconSize), typeof(double), typeof(AppIconView), 24d, propertyChanged: (b, o, n) => ((AppIconView)b)._source.Size = (double)n);

        /// <summary>
        /// The one source this view renders; all three property callbacks write into it.
        /// </summary>
        private readonly AppIconImageSource _source = new() { Size = 24d };

        public AppIconView()
        {
            // Source is assigned once; later property changes only mutate _source.
            Source = _source;
        }

        public AppIcon Icon
        {
            get => (AppIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Color IconColor
        {
            get => (Color)GetValue(IconColorProperty);
            set => SetValue(IconColorProperty, value);
        }

        public double IconSize
        {
            get => (double)GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }
    }
}
