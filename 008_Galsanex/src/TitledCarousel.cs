/*
 * Declares the bindable surface of a carousel control with indicators, covering items, selection,
 * templates, indicator layout and a flag for titles and editing. Each public property reads and
 * writes its bindable property, so values set in XAML, through bindings or in code share one
 * store. Child content written inside the element in XAML goes to ItemsSource.
 */
using System.Collections.Generic;
using System.Windows.Input;

using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex
{
	[ContentProperty(nameof(ItemsSource))]
	public partial class TitledCarousel
	{
		#region Bindable Properties
		public static readonly BindableProperty ItemsSourceProperty =
			BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable<object>), typeof(TitledCarousel), null);

		/// <summary>
		/// Starts at -1, which is not a valid list index; two-way, so changes made in the control
		/// also reach the bound source.
		/// </summary>
		public static readonly BindableProperty SelectedIndexProperty =
			BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(TitledCarousel), -1, BindingMode.TwoWay);

		public static readonly BindableProperty SelectedItemProperty =
			BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(TitledCarousel), null, BindingMode.TwoWay);

		/// <summary>
		/// Declared with new, these hide the inherited HeightRequest and VerticalOptions: code that
		/// reaches the control through a base-type reference gets the inherited properties, not
		/// these. OneWayToSource means a binding only pushes the control's value out to its source,
		/// never into the control.
		/// </summary>
		public static new readonly BindableProperty HeightRequestProperty =
			BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(TitledCarousel), -1d, BindingMode.OneWayToSource);

		public static new readonly BindableProperty VerticalOptionsProperty =
			BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(TitledCarousel), LayoutOptions.Start, BindingMode.OneWayToSource);

		public static readonly BindableProperty IndicatorItemTemplateProperty =
			BindableProperty.Create(nameof(IndicatorItemTemplate), typeof(DataTemplate), typeof(TitledCarousel), null);

		public static readonly BindableProperty ItemTemplateProperty =
			BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(TitledCarousel), null);

		/// <summary>
		/// Indicators default to bottom placement and horizontal orientation.
		/// </summary>
		public static readonly BindableProperty IndicatorsPositionProperty =
			BindableProperty.Create(nameof(IndicatorsPosition), typeof(TabStripPlacement), typeof(TitledCarousel), TabStripPlacement.Bottom);

		public static readonly BindableProperty IndicatorsOrientationProperty =
			BindableProperty.Create(nameof(IndicatorsOrientation), typeof(StackOrientation), typeof(TitledCarousel), StackOrientation.Horizontal);

		public static readonly BindableProperty HideTitlesAndEditingProperty =
			BindableProperty.Create(nameof(HideTitlesAndEditing), typeof(bool), typeof(TitledCarousel), false);
		#endregion

		#region Public Properties
		public CarouselView CarouselView { get; }
		public IndicatorView IndicatorView { get; }
		public IEnumerable<object> ItemsSource { get => (IEnumerable<object>)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
		public new double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
		public new LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
		public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
		public DataTemplate IndicatorItemTemplate { get => (DataTemplate)GetValue(IndicatorItemTemplateProperty); set => SetValue(IndicatorItemTemplateProperty, value); }
		public TabStripPlacement IndicatorsPosition { get => (TabStripPlacement)GetValue(IndicatorsPositionProperty); set => SetValue(IndicatorsPositionProperty, value); }
		public StackOrientation IndicatorsOrientation { get => (StackOrientation)GetValue(IndicatorsOrientationProperty); set => SetValue(IndicatorsOrientationProperty, value); }
		public bool HideTitlesAndEditing { get => (bool)GetValue(HideTitlesAndEditingProperty); set => SetValue(HideTitlesAndEditingProperty, value); }
		#endregion

		#region Public Commands
		/// <summary>
		/// Plain auto-properties, not bindable, so assigning them raises no change notification for
		/// bindings that read them.
		/// </summary>
		public ICommand DeleteCommand { get; set; }
		public ICommand EditCommand { get; set; }
		#endregion

	}
}
