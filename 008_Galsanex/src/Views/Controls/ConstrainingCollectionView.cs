using Galsanex.Views.Behaviors;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// A CollectionView whose measured size is clamped like ConstrainingLayout's: by explicit
    /// requests, minimum and maximum bounds; bounds in (0, 1] are fractions of the display.
    /// </summary>
    public class ConstrainingCollectionView : CollectionView, IConstrainingLayout
    {
        public static readonly BindableProperty MaximumHeightRequestProperty = BindableProperty.Create(
            nameof(MaximumHeightRequest), typeof(double), typeof(ConstrainingCollectionView), -1d,
            propertyChanged: (b, _, __) => ((ConstrainingCollectionView)b).InvalidateMeasure());

        public static readonly BindableProperty MaximumWidthRequestProperty = BindableProperty.Create(
            nameof(MaximumWidthRequest), typeof(double), typeof(ConstrainingCollectionView), -1d,
            propertyChanged: (b, _, __) => ((ConstrainingCollectionView)b).InvalidateMeasure());

        public ConstrainingCollectionView()
        {
            // Fractional bounds depend on the display size, so a display change measures again.
            this.GetOrAddBehavior<DisplayMetricsBehavior>().DisplayInfoChanged += (_, _) => InvalidateMeasure();
        }

        public double MaximumHeightRequest
        {
            get => (double)GetValue(MaximumHeightRequestProperty);
            set => SetValue(MaximumHeightRequestProperty, value);
        }

        public double MaximumWidthRequest
        {
            get => (double)GetValue(MaximumWidthRequestProperty);
            set => SetValue(MaximumWidthRequestProperty, value);
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint) =>
            this.Constrain(base.OnMeasure(widthConstraint, heightConstraint));
    }
}
