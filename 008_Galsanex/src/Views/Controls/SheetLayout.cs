/*
 * Measures a grid within optional size bounds. Maximums first shrink the constraints passed to the
 * grid's own measure, then the returned request is clamped to the minimum and maximum on each
 * side. A negative bound, such as the default -1, is ignored. Changing any bound invalidates the
 * measure so layout is redone with the new limits.
 */
using System;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// A grid whose measured size is held between the Minimum/Maximum Width/Height it is given;
    /// -1 leaves that side free.
    /// </summary>
    public class SheetLayout : Grid
    {
        public static readonly BindableProperty MinimumWidthProperty = BindableProperty.Create(nameof(MinimumWidth), typeof(double), typeof(SheetLayout), -1d, propertyChanged: (b, o, n) => ((SheetLayout)b).InvalidateMeasure());

        public static readonly BindableProperty MaximumWidthProperty = BindableProperty.Create(nameof(MaximumWidth), typeof(double), typeof(SheetLayout), -1d, propertyChanged: (b, o, n) => ((SheetLayout)b).InvalidateMeasure());

        public static readonly BindableProperty MinimumHeightProperty = BindableProperty.Create(nameof(MinimumHeight), typeof(double), typeof(SheetLayout), -1d, propertyChanged: (b, o, n) => ((SheetLayout)b).InvalidateMeasure());

        public static readonly BindableProperty MaximumHeightProperty = BindableProperty.Create(nameof(MaximumHeight), typeof(double), typeof(SheetLayout), -1d, propertyChanged: (b, o, n) => ((SheetLayout)b).InvalidateMeasure());

        public double MinimumWidth
        {
            get => (double)GetValue(MinimumWidthProperty);
            set => SetValue(MinimumWidthProperty, value);
        }

        public double MaximumWidth
        {
            get => (double)GetValue(MaximumWidthProperty);
            set => SetValue(MaximumWidthProperty, value);
        }

        public double MinimumHeight
        {
            get => (double)GetValue(MinimumHeightProperty);
            set => SetValue(MinimumHeightProperty, value);
        }

        public double MaximumHeight
        {
            get => (double)GetValue(MaximumHeightProperty);
            set => SetValue(MaximumHeightProperty, value);
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            // Narrowing the constraint before measuring makes the grid fit its children into the
            // limit, rather than only cutting the result afterwards.
            if (MaximumWidth >= 0)
            {
                widthConstraint = Math.Min(widthConstraint, MaximumWidth);
            }

            if (MaximumHeight >= 0)
            {
                heightConstraint = Math.Min(heightConstraint, MaximumHeight);
            }

            // Only the Request part is kept. The new SizeRequest built from a single Size uses the
            // clamped size as both request and minimum.
            var request = base.OnMeasure(widthConstraint, heightConstraint).Request;
            var width = Clamp(request.Width, MinimumWidth, MaximumWidth);
            var height = Clamp(request.Height, MinimumHeight, MaximumHeight);
            return new SizeRequest(new Size(width, height));
        }

        /// <summary>
        /// Minimum is applied before maximum, so when both are set and the minimum exceeds the
        /// maximum, the maximum wins: value 50, minimum 200, maximum 100 gives 100. Value 50 with
        /// minimum 80 and maximum -1 gives 80.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum)
        {
            if (minimum >= 0)
            {
                value = Math.Max(value, minimum);
            }

            if (maximum >= 0)
            {
                value = Math.Min(value, maximum);
            }

            return value;
        }
    }
}
