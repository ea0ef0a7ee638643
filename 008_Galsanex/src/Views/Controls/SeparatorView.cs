/*
 * Defines a two-value orientation and a templated separator control with three bindable
 * properties: orientation (horizontal by default), color (Color.Default) and thickness (1.0). As a
 * TemplatedView it draws nothing itself; its look comes from the control template that binds to
 * these values.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    public enum SeparatorOrientation
    {
        Horizontal,
        Vertical
    }

    public class SeparatorView : TemplatedView
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(SeparatorOrientation), typeof(SeparatorView), SeparatorOrientation.Horizontal);

        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(SeparatorView), Color.Default);

        public static readonly BindableProperty ThicknessProperty = BindableProperty.Create(nameof(Thickness), typeof(double), typeof(SeparatorView), 1.0);

        public SeparatorOrientation Orientation
        {
            get => (SeparatorOrientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        /// <summary>
        /// Hides the inherited BackgroundColor, so a value set through a SeparatorView reference
        /// goes into this class's own bindable property.
        /// </summary>
        public Color BackgroundColor
        {
            get => (Color)GetValue(BackgroundColorProperty);
            set => SetValue(BackgroundColorProperty, value);
        }

        public double Thickness
        {
            get => (double)GetValue(ThicknessProperty);
            set => SetValue(ThicknessProperty, value);
        }
    }
}
