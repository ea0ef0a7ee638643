/*
 * Runs a horizontally scrolling spreadsheet list that shows a fade and a scroll button at each
 * edge while content lies beyond it. When the EditRecordViewModel's Selected changes, the selected
 * column is scrolled into view, and again each time that column's size changes. These scrolls, and
 * the button clicks, go through the HorizontalScrollOffset dependency property, which can be
 * animated; its change callback passes each value to the inner ScrollViewer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    ///     Interaction logic for FormDataSpreadSheet.xaml
    /// </summary>
    public partial class FormDataSpreadSheet : UserControl
    {
        /// <summary>
        /// Each value set here, including every frame of an animation, becomes the scroll position;
        /// scrolling the user does directly does not update it.
        /// </summary>
        public static readonly DependencyProperty HorizontalScrollOffsetProperty =
            DependencyProperty.Register(nameof(HorizontalScrollOffset), // Scroll offset
                typeof(double), typeof(FormDataSpreadSheet),
                // ReSharper disable once IntroduceOptionalParameters.Global
                new PropertyMetadata(0.0, OnDevicePropertyChanged));

        private EditRecordView _parentView;
        private FrameworkElement _selectedColumn;
        private EditRecordViewModel _vm;
        
        public FormDataSpreadSheet()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;

            // The inner ScrollViewer is found once and kept. Turning CanContentScroll off makes it
            // scroll by pixels instead of whole items, which the pixel offsets below depend on.
            ListScrollViewer = SpreadSheetListBox.GetDescendantByType<ScrollViewer>();
            ListScrollViewer.SizeChanged += OnScrollSizeChanged;
            ListScrollViewer.ScrollChanged += OnScrollSizeChanged;
            ListScrollViewer.CanContentScroll = false;

            HideScrollViewerButtons(ListScrollViewer);
        }

        public ScrollViewer ListScrollViewer { get; }

        public EditRecordView ParentView => _parentView ?? (_parentView = FindParent());

        public double HorizontalScrollOffset
        {
            get => (double) GetValue(HorizontalScrollOffsetProperty);
            set => SetValue(HorizontalScrollOffsetProperty, value);
        }

        /// <summary>
        /// A 2-pixel tolerance decides the ends. Example: with ScrollableWidth 500, offset 499
        /// hides the right fade and button, while offset 1 hides the left pair; with nothing to
        /// scroll, all four are collapsed.
        /// </summary>
        private void OnScrollSizeChanged(object sender, EventArgs e)
        {
            if (ListScrollViewer.ScrollableWidth > 0)
            {
                if (ListScrollViewer.HorizontalOffset >= ListScrollViewer.ScrollableWidth - 2)
                {
                    RightScrollFade.Visibility = RightScrollButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    RightScrollFade.Visibility = RightScrollButton.Visibility = Visibility.Visible;
                }

                if (ListScrollViewer.HorizontalOffset <= 2)
                {
                    LeftScrollFade.Visibility = LeftScrollButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LeftScrollFade.Visibility = LeftScrollButton.Visibility = Visibility.Visible;
                }
            }
            else
            {
                RightScrollButton.Visibility = LeftScrollButton.Visibility = RightScrollFade.Visibility = LeftScrollFade.Visibility
                    = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Dims the scroll viewer and collapses every RepeatButton beneath it, hiding the scroll
        /// bar's arrow buttons while the bar itself stays.
        /// </summary>
        public void HideScrollViewerButtons(ScrollViewer scrollViewer)
        {
            scrollViewer.Opacity = 0.75;
            var buttons = scrollViewer.GetDescendantsByType<RepeatButton>();
            foreach (var b in buttons)
            {
                b.Visibility = Visibility.Collapsed;
            }
        }


        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_vm != null)
            {
                _vm.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (DataContext is EditRecordViewModel vm)
            {
                _vm = vm;
                _vm.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The size handler moves from the last tracked column to the new one, so a column that
            // grows after selection is scrolled again. Selections in FrozenFormTraits are not
            // scrolled to. Without a generated container, the list box's own unanimated
            // ScrollIntoView is used.
            if (e.PropertyName.Equals(nameof(EditRecordViewModel.Selected)))
            {
                if (_selectedColumn != null)
                {
                    _selectedColumn.SizeChanged -= OnSelectedSizeChanged;
                }

                if (!_vm.FrozenFormTraits.Contains(_vm.Selected))
                {
                    if (SpreadSheetListBox.ItemContainerGenerator.ContainerFromItem(_vm.Selected) is FrameworkElement
                        fe)
                    {
                        _selectedColumn = fe;
                        _selectedColumn.SizeChanged += OnSelectedSizeChanged;
                        ScrollIntoView(fe);
                    }
                    else
                    {
                        SpreadSheetListBox.ScrollIntoView(_vm.Selected);
                    }
                }
            }
        }

        /// <summary>
        /// Measures the item's left edge against the list box. Example: width 800, right button 30,
        /// and an item at x 700 that is 150 wide give an overflow of 700+150+30-800 = 80, so the
        /// offset rises by 30+80 = 110; an item wider than 770 gets overflow 0 and moves only by
        /// the button width. If the left edge sits under the left button instead, a positive x
        /// becomes 0 and the scroll goes back by the button width, the hidden part and 20 more:
        /// with button 30 and x -50, that is 100 back.
        /// </summary>
        private void ScrollIntoView(UIElement item)
        {
            var ttv = item.TransformToVisual(SpreadSheetListBox);
            var point = ttv.Transform(new Point(0, 0));

            var itemX = point.X;
            var nextItemWidth = itemX + item.RenderSize.Width + RightScrollButton.ActualWidth - ActualWidth;

            if (nextItemWidth > 0)
            {
                if (item.RenderSize.Width + RightScrollButton.ActualWidth > ActualWidth)
                {
                    nextItemWidth = 0;
                }

                BeginAnimation(HorizontalScrollOffsetProperty,
                    new DoubleAnimation(ListScrollViewer.HorizontalOffset,
                        ListScrollViewer.HorizontalOffset + RightScrollButton.ActualWidth + nextItemWidth,
                        new Duration(TimeSpan.FromMilliseconds(200))));
            }
            else
            {
                if (itemX < LeftScrollButton.ActualWidth)
                {
                    if (itemX > 0)
                    {
                        itemX = 0;
                    }

                    BeginAnimation(HorizontalScrollOffsetProperty,
                        new DoubleAnimation(ListScrollViewer.HorizontalOffset - LeftScrollButton.ActualWidth + itemX -
                                            20, new Duration(TimeSpan.FromMilliseconds(200))));
                }
            }
        }

        /// <summary>
        /// Walks logical parents up to an EditRecordView, returning null if there is none;
        /// ParentView caches only a found view, so a null result is looked up again on the next
        /// read.
        /// </summary>
        private EditRecordView FindParent()
        {
            FrameworkElement p = Parent as FrameworkElement;
            while (p != null)
            {
                if (p is EditRecordView)
                {
                    break;
                }

                p = p.Parent as FrameworkElement;
            }

            return p as EditRecordView;
        }

        private void OnSelectedSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is UIElement uie)
            {
                ScrollIntoView(uie);
            }
        }

        /// <summary>
        /// Targets 100 pixels past the ScrollViewer's present offset, animating there from
        /// HorizontalScrollOffset's current value over 280 ms.
        /// </summary>
        private void OnScrollButtonClick(object sender, RoutedEventArgs e)
        {
            BeginAnimation(HorizontalScrollOffsetProperty,
                new DoubleAnimation(ListScrollViewer.HorizontalOffset + 100,
                    new Duration(TimeSpan.FromMilliseconds(280))));
        }

        private void OnScrollButtonLeftClick(object sender, RoutedEventArgs e)
        {
            BeginAnimation(HorizontalScrollOffsetProperty,
                new DoubleAnimation(ListScrollViewer.HorizontalOffset - 100,
                    new Duration(TimeSpan.FromMilliseconds(280))));
        }

        private static void OnDevicePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (FormDataSpreadSheet) d;
            c.ListScrollViewer.ScrollToHorizontalOffset((double) e.NewValue);
        }
    }
}
