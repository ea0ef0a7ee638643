/*
 * Hosts a horizontally scrolling list with fades and buttons at each edge, and scrolls it smoothly
 * by animating HorizontalScrollOffset. That dependency property exists only so that a
 * DoubleAnimation can drive it. Its change callback forwards every animated value to the
 * ScrollViewer found inside SpreadSheetListBox. The scroll buttons and ScrollIntoView start these
 * animations, while scroll and size events show or hide the edge controls.
 */
using System;
using System.Windows.Media;

using Galsanex.ViewModel;

using System.Windows.Media.Animation;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for RecordSpreadsheet.xaml
/// </summary>
public partial class RecordSpreadsheet : System.Windows.Controls.UserControl
{
	/// <summary>
	/// Changes are pushed to ListScrollViewer by OnDevicePropertyChanged. Each new BeginAnimation
	/// on it replaces the one already running.
	/// </summary>
	public static readonly System.Windows.DependencyProperty HorizontalScrollOffsetProperty = System.Windows.DependencyProperty.Register(nameof(HorizontalScrollOffset), typeof(double), typeof(RecordSpreadsheet), new System.Windows.PropertyMetadata(0.0, OnDevicePropertyChanged));

	private EditRecordView _parentView;
	public System.Windows.Controls.ScrollViewer ListScrollViewer { get; }

	/// <summary>
	/// Searched for lazily. A null result is not cached, so the search runs again on the next
	/// access.
	/// </summary>
	public EditRecordView ParentView => _parentView ??= FindParent();

	public double HorizontalScrollOffset
	{
		get => (double) GetValue(HorizontalScrollOffsetProperty);
		set => SetValue(HorizontalScrollOffsetProperty, value);
	}


	private Galsanex.ViewModel.EditRecordViewModel _vm;

	public RecordSpreadsheet()
	{
		InitializeComponent();
		DataContextChanged += OnDataContextChanged;

		// Looked up once, after InitializeComponent has built the list box. Every handler below
		// depends on it.
		ListScrollViewer = SpreadSheetListBox.GetDescendantByType<System.Windows.Controls.ScrollViewer>();

		ListScrollViewer.SizeChanged += OnScrollSizeChanged;
		ListScrollViewer.ScrollChanged += OnScrollSizeChanged;
		// Pixel scrolling instead of item scrolling, so the offsets used in this class are
		// measured in pixels.
		ListScrollViewer.CanContentScroll = false;
		HideScrollViewerButtons(ListScrollViewer);
	}

	private void OnScrollSizeChanged(object sender, System.EventArgs e)
	{
		// The 2-pixel tolerance counts near-edge positions as being at the edge. Example: with
		// ScrollableWidth 500 and offset 499, the right fade and button are hidden.
		if (ListScrollViewer.ScrollableWidth > 0)
		{
			if (ListScrollViewer.HorizontalOffset >= ListScrollViewer.ScrollableWidth - 2)
			{
				RightScrollFade.Visibility = RightScrollButton.Visibility = System.Windows.Visibility.Hidden;
			}
			else
			{
				RightScrollFade.Visibility = RightScrollButton.Visibility = System.Windows.Visibility.Visible;
			}

			if (ListScrollViewer.HorizontalOffset <= 2)
			{
				LeftScrollFade.Visibility = LeftScrollButton.Visibility = System.Windows.Visibility.Hidden;
			}
			else
			{
				LeftScrollFade.Visibility = LeftScrollButton.Visibility = System.Windows.Visibility.Visible;
			}
		}
		else
		{
			// ScrollableWidth of 0 means the content fits, so no edge control is needed.
			LeftScrollFade.Visibility = RightScrollFade.Visibility = RightScrollButton.Visibility = LeftScrollButton.Visibility = System.Windows.Visibility.Hidden;
		}
	}

	public void HideScrollViewerButtons(System.Windows.Controls.ScrollViewer scrollViewer)
	{
		// Dims the whole viewer and hides every RepeatButton inside it.
		scrollViewer.Opacity = .75;

		var repeatButtons = scrollViewer.GetDescendantsByType<System.Windows.Controls.Primitives.RepeatButton>();
		foreach (System.Windows.Controls.Primitives.RepeatButton button in repeatButtons)
		{
			button.Visibility = System.Windows.Visibility.Hidden;
		}
	}

	private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
	{
		if (_vm != null)
		{
			_vm.PropertyChanged -= OnViewModelPropertyChanged;
		}
		// Only an EditRecordViewModel is subscribed.
		if (DataContext is Galsanex.ViewModel.EditRecordViewModel vm)
		{
			_vm = vm;
			_vm.PropertyChanged += OnViewModelPropertyChanged;
		}
	}

	private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{

	}

	private void ScrollIntoView(System.Windows.UIElement item)
	{
		// itemLeft is the item's x-position relative to the list box. diffRight is how far its
		// right edge, plus the right button, extends past this control. Example: itemLeft 700,
		// width 150, button 30, ActualWidth 800 gives diffRight 80. The animation then runs from
		// offset X to X+30+80.
		var target = item.TransformToVisual(SpreadSheetListBox);
		var itemLeft = target.Transform(new System.Windows.Point(0, 0)).X;
		var diffRight = (itemLeft + item.RenderSize.Width + RightScrollButton.ActualWidth) - ActualWidth;
		if (diffRight > 0)
		{
			// We are off screen, so scroll it into view
			if ((item.RenderSize.Width + RightScrollButton.ActualWidth) > ActualWidth)
			{
				// If the item is larger than our real estate, just scroll it into view
				diffRight = 0;
			}

			this.BeginAnimation(HorizontalScrollOffsetProperty, new DoubleAnimation(ListScrollViewer.HorizontalOffset, ListScrollViewer.HorizontalOffset + RightScrollButton.ActualWidth + diffRight, new System.Windows.Duration(TimeSpan.FromMilliseconds(200))));
		}
		else if (itemLeft < LeftScrollButton.ActualWidth)
		{
			if (itemLeft > 0)
			{
				itemLeft = 0;
			}

			// Example: offset 300, left button 30, itemLeft -50 gives a target of
			// 300-30-50-20=200. There is no From value, so the animation starts from the
			// property's current value.
			this.BeginAnimation(HorizontalScrollOffsetProperty, new DoubleAnimation(ListScrollViewer.HorizontalOffset - LeftScrollButton.ActualWidth + itemLeft - 20, new System.Windows.Duration(TimeSpan.FromMilliseconds(200))));
		}
	}

	private EditRecordView FindParent()
	{
		// Walks the logical Parent chain until it reaches an EditRecordView. It returns null if
		// the chain runs out first.
		System.Windows.FrameworkElement result = Parent as System.Windows.FrameworkElement;
		while (result != null)
		{
			if (result is EditRecordView)
			{
				break;
			}
			result = result.Parent as System.Windows.FrameworkElement;
		}
		return result as EditRecordView;
	}

	private void OnSelectedSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
	{
		if (sender is System.Windows.UIElement element)
		{
			// Any sender that is a UIElement gets scrolled into view whenever its size changes.
			ScrollIntoView(element);
		}
	}

	private void OnScrollButtonClick(object sender, System.Windows.RoutedEventArgs e)
	{
		const double Factor = 100;
		// Each click scrolls 100 pixels further over 280 ms, starting from the viewer's present
		// offset.
		this.BeginAnimation(HorizontalScrollOffsetProperty, new DoubleAnimation((ListScrollViewer.HorizontalOffset + Factor), new System.Windows.Duration(TimeSpan.FromMilliseconds(280))));
	}

	private void OnScrollButtonLeftClick(object sender, System.Windows.RoutedEventArgs e)
	{
		const double Factor = 100;
		this.BeginAnimation(HorizontalScrollOffsetProperty, new DoubleAnimation((ListScrollViewer.HorizontalOffset - Factor), new System.Windows.Duration(TimeSpan.FromMilliseconds(280))));
	}

	private static void OnDevicePropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
	{
		var view = (RecordSpreadsheet) d;
		// Applies the animated or set value to the real ScrollViewer, whose own HorizontalOffset
		// is read-only.
		view.ListScrollViewer.ScrollToHorizontalOffset((double) e.NewValue);
	}
}
