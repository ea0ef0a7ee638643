using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Microsoft.AppCenter.Crashes;
using Galsanex.Views.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Point = Xamarin.Forms.Point;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    /// Enables repositioning of an element to a place above the current active sheet. The
    /// position is calculated by taking the element's screen coordinates (relative screen space)
    /// and sheet area. Any overlap will be corrected within the returned translation.
    /// </summary>
    public class SheetAutoMoveBehavior : SheetResponseBehavior
    {
        /// <summary>
        /// Attached per element. The default of -1 on every side means "not set", so
        /// GetMarginForTranslation falls through to the next source.
        /// </summary>
        public static readonly BindableProperty SheetMarginProperty = BindableProperty.CreateAttached(
            "SheetMargin",
            typeof(Thickness),
            typeof(SheetAutoMoveBehavior),
            new Thickness(-1),
            BindingMode.OneWay);

        /// <summary>
        /// Changing this margin recomputes the translation at once, without animation, against the
        /// sheet found for the element.
        /// </summary>
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(
            nameof(Margin),
            typeof(Thickness),
            typeof(SheetAutoMoveBehavior),
            new Thickness(-1),
            BindingMode.OneWay,
            propertyChanged: (b, _, __) => (b as SheetAutoMoveBehavior)?.InvalidateTranslation());

        /// <summary>
        /// Gets or sets the margin that overrides the sheet margin within the translation calculation.
        /// </summary>
        /// <remarks>
        /// Unlike <see cref="SheetMarginProperty"/> this property represents the margin to
        /// use within the translation calculation itself.
        /// In a specific scenario (e.g. when a TabBar is visible within the
        /// sheet, the buttons will be placed above the tab bar but will be
        /// hidden by it, thus the Margin  must be adjusted to avoid overlapping.
        /// The property allow to override the <see cref="SheetMarginProperty"/>
        /// property temporarily without changing its values, so that a situation
        /// where the actual tab bar position is used as margin will not break the initial setup.
        /// </remarks>
        public Thickness Margin
        {
            get => (Thickness)GetValue(MarginProperty);
            set => SetValue(MarginProperty, value);
        }

        private static readonly Thickness EmptyMargin = new Thickness(0);

        /// <summary>
        /// Gets the sheet margin to use for positioning.
        /// </summary>
        /// <param name="bindable">The bindable.<see cref="BindableObject"/></param>
        /// <remarks>
        /// Sheet margin represents the distance between the associated element and
        /// the Sheet's bottom and side edges.
        /// By default, it's disregarded (-1), in which case the element's margin will be used.
        /// </remarks>
        /// <returns>The <see cref="SheetMarginProperty"/> of the specified bindable.</returns>
        public static Thickness GetSheetMargin(BindableObject bindable)
        {
            return bindable == null
                ? throw new ArgumentNullException(nameof(bindable))
                : (Thickness)bindable.GetValue(SheetMarginProperty);
        }

        /// <summary>
        /// Sets the sheet margin property value.
        /// </summary>
        /// <param name="bindable">The bindable.<see cref="BindableObject"/></param>
        /// <param name="margin">The sheet margin to use for calculating the element's translation.</param>
        /// <remarks>
        /// Sheet margin represents the distance between the associated element and
        /// the Sheet's bottom and side edges.
        /// By default, it's disregarded (-1), in which case the element's margin will be used.
        /// </remarks>
        public static void SetSheetMargin(BindableObject bindable, Thickness? margin)
        {
            if (bindable == null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            bindable.SetValue(SheetMarginProperty, margin);
        }

        protected override Task OnSheetClosed(SheetPage sheet)
        {
            // Unsubscribe first so that layout changes during the reset cannot re-apply the
            // translation of a sheet that is gone.
            AssociatedObject.PropertyChanged -= WhenAssociatedObjectPropertyChanges;
            // A duration of 0 snaps the element back to its untranslated position.
            AssociatedObject.TranslateTo(0, 0, 0).SafeFireAndForget();

            return base.OnSheetClosed(sheet);
        }

        protected override Task OnSheetClosing(SheetPage sheet)
        {
            // Stop reacting to layout changes before animating back, so a position change
            // mid-animation cannot re-apply the closing sheet's translation.
            AssociatedObject.PropertyChanged -= WhenAssociatedObjectPropertyChanges;

            var parameters = sheet.AnimationParameters;
            // Uses the sheet's out-animation timing so the element moves together with the sheet.
            AssociatedObject.TranslateTo(
                0,
                0,
                parameters.DurationOut,
                parameters.EasingOut).SafeFireAndForget();

            return base.OnSheetClosing(sheet);
        }

        protected override Task OnSheetOpening(SheetPage sheet)
        {
            // Removing before adding keeps a single subscription if opening is reported more than
            // once.
            AssociatedObject.PropertyChanged -= WhenAssociatedObjectPropertyChanges;
            AssociatedObject.PropertyChanged += WhenAssociatedObjectPropertyChanges;

            AdjustToSheet(sheet);

            return base.OnSheetOpening(sheet);
        }

        protected override Task OnSheetResized(SheetPage sheet)
        {
            AdjustToSheet(sheet);
            return base.OnSheetResized(sheet);
        }

        private void AdjustToSheet(SheetPage sheet, bool animate = true)
        {
            var (x, y) = GetTranslation(sheet);

            if (animate)
            {
                var parameters = sheet.AnimationParameters;
                AssociatedObject.TranslateTo(
                    x, y,
                    parameters.DurationIn,
                    parameters.EasingIn).SafeFireAndForget();
            }
            else
            {
                // Set directly when recomputing after layout or margin changes, so the element
                // follows without an animation delay.
                AssociatedObject.TranslationX = x;
                AssociatedObject.TranslationY = y;
            }
        }

        private Thickness GetMarginForTranslation()
        {
            // 1. Check for an override margin set directly
            var margin = Margin;
            // A side counts as set only when greater than -1. All four sides must be set,
            // otherwise the whole thickness is ignored. Only Bottom or Right is used below.
            if (margin.Left > -1 && margin.Right > -1 && margin.Top > -1 && margin.Bottom > -1)
            {
                return margin;
            }

            // 2. Check for a user-defined margin set via SheetMargin
            margin = GetSheetMargin(AssociatedObject);
            if (margin.Left > -1 && margin.Right > -1 && margin.Top > -1 && margin.Bottom > -1)
            {
                return margin;
            }

            // 3. Fallback to the element's default margin property
            if (AssociatedObject is View v)
            {
                return v.Margin; // Returns the standard View.Margin (edge insets)
            }

            // Elements that are not a View have no Margin, so zero keeps them flush with the sheet
            // edge.
            return EmptyMargin;
        }

        private (double X, double Y) GetTranslation(SheetPage sheet)
        {
            var availableRect = sheet.ActualContentRect;
            var screenPosition = AssociatedObject.GetScreenCoordinates();
            var margin = GetMarginForTranslation();

            double additionalHeight = 0;
            if (Device.RuntimePlatform == Device.iOS)
            {
                var safeArea = sheet.On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
                // On iOS the safe-area inset is subtracted too: the right inset for a side sheet,
                // top plus bottom otherwise.
                additionalHeight = (sheet.Position == SheetPosition.Side) ? safeArea.Right : safeArea.VerticalThickness;
            }

            if (sheet.Position != SheetPosition.Side)
            {
                // Example: content top 500, element height 40, bottom margin 16, screen Y 480, no
                // inset: 500-40-16-480 = -36, so the element moves up 36. Math.Min(0, …) means it
                // is never moved down.
                var translationY =
                    Math.Min(0, availableRect.Top - AssociatedObject.Height - margin.Bottom - screenPosition.Y - additionalHeight);
                return (0, translationY);
            }
            else
            {
                // Same rule horizontally against the sheet's left edge. The result is never
                // positive, so the element only moves left.
                var translationX =
                    Math.Min(0, availableRect.Left - AssociatedObject.Width - margin.Right - screenPosition.X - additionalHeight);
                return (translationX, 0);
            }
        }

        private void WhenAssociatedObjectPropertyChanges(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (AssociatedObject == null)
            {
                return;
            }

            // Only position and margin changes alter the result. Other property changes are
            // ignored to avoid recomputing on every update.
            if (e.PropertyName != Xamarin.Forms.VisualElement.XProperty.PropertyName &&
                e.PropertyName != Xamarin.Forms.VisualElement.YProperty.PropertyName &&
                e.PropertyName != View.MarginProperty.PropertyName &&
                e.PropertyName != SheetMarginProperty.PropertyName)
            {
                return;
            }

            InvalidateTranslation();
        }

        private void InvalidateTranslation()
        {
            // When no matching sheet is found, the current translation is left as it is.
            var sheet = FindSheet();
            if (sheet == null)
            {
                return;
            }

            AdjustToSheet(sheet, false);
        }
    }
}
