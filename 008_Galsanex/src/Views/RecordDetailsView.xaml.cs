/*
 * Shows record details: it forwards an InnerPadding bindable property to MainStack's margin and
 * sizes trait data cells so TraitDataFlex holds three, two or one of them per row. When a trait
 * data layout's measure is invalidated, the handler recomputes that cell's width request from the
 * available width and the cell's minimum width.
 */
using System;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galsanex.Models;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecordDetailsView : ContentView
    {
        public static readonly BindableProperty InnerPaddingProperty =
            BindableProperty.Create(nameof(InnerPadding), typeof(Thickness), typeof(RecordDetailsView), propertyChanged: OnInnerPaddingPropertyChanged);

        /// <summary>
        /// Applies the new thickness as MainStack's margin, not as this view's own Padding.
        /// </summary>
        static void OnInnerPaddingPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var recordView = (RecordDetailsView)bindable;
            recordView.MainStack.Margin = (Thickness)newvalue;
        }
        public Thickness InnerPadding
        {
            get => (Thickness)GetValue(InnerPaddingProperty);
            set => SetValue(InnerPaddingProperty, value);
        }

        public RecordDetailsView()
        {
            InitializeComponent();
        }

        void OnTraitDataMeasureInvalidated(object sender, EventArgs e)
        {
            Layout layout = (Layout)sender;
            InvalidateTraitDataCellWidthRequest(layout);
        }

        void InvalidateTraitDataCellWidthRequest(VisualElement view)
        {
            double minWidthRequest = view.MinimumWidthRequest;
            // A non-positive minimum, such as an unset one, falls back to 225.
            if (minWidthRequest <= 0)
            {
                minWidthRequest = 225;
            }

            double viewWidthRequest;

            // Available width comes from TraitDataFlex, then this view, then the main display in
            // device-independent units minus 20, so a width exists even before layout has assigned
            // sizes.
            if (TraitDataFlex.Width > 0)
            {
                viewWidthRequest = TraitDataFlex.Width - TraitDataFlex.Padding.HorizontalThickness;
            }
            else if (Width > 0)
            {
                viewWidthRequest = Width - Padding.HorizontalThickness;
            }
            else
            {
                viewWidthRequest = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density - 20;
            }

            double cellWidthRequest;

            // With a minimum of 225: 800 available exceeds 675, so the cell is min(480, 266.67),
            // floored to 266; 500 exceeds 450, giving 250; 400 uses the full width.
            if (viewWidthRequest > (3 * minWidthRequest))
            {
                cellWidthRequest = Math.Min(480, viewWidthRequest / 3);
            }
            else if (viewWidthRequest > (2 * minWidthRequest))
            {
                cellWidthRequest = viewWidthRequest / 2;
            }
            else
            {
                cellWidthRequest = viewWidthRequest;
            }

            // Notes string traits always take the full available width.
            if (view.BindingContext is ITraitDataRenderer<StringTraitData> stringTraitData)
                if (stringTraitData.Trait.ValueType == Galsanex.Models.TraitValueType.Notes)
                    cellWidthRequest = viewWidthRequest;

            // Flooring keeps the combined cell widths within the row.
            view.WidthRequest = Math.Floor(cellWidthRequest);
        }

    }

    
}
