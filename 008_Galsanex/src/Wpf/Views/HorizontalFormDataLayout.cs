/*
 * Shows form trait columns in a horizontally scrolling list, with a history list below it that is
 * kept at the same horizontal offset. Scrolling is animated through the HorizontalScrollOffset
 * dependency property, whose change callback moves the list's ScrollViewer. Fades and scroll
 * buttons are shown or hidden at the edges. View model changes do two things: a new "Selected"
 * scrolls its column into view, and new "HistoricalData" rebuilds a date-sorted history view.
 * GetColumns lazily pairs each realized column with a header, which is cached in the column's Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galsanex.ViewModel;
using Visibility = System.Windows.Visibility;

namespace Galsanex.Wpf.Views {
    public partial class HorizontalFormDataLayout {
        /// <summary>
        /// ScrollViewer.HorizontalOffset is read-only and cannot be animated, so BeginAnimation
        /// targets this property and OnDevicePropertyChanged passes each animated value to
        /// ScrollToHorizontalOffset.
        /// </summary>
        public static readonly DependencyProperty HorizontalScrollOffsetProperty = DependencyProperty.Register(
            "HorizontalScrollOffset", typeof(double), typeof(HorizontalFormDataLayout), new PropertyMetadata(default(double), OnDevicePropertyChanged));

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel", typeof(EditRecordViewModel), typeof(HorizontalFormDataLayout), new PropertyMetadata(default(EditRecordViewModel)));

        /// <summary>
        /// Column/header pairs cached by GetColumns; cleared on every DataContext change so headers
        /// are rebuilt for the new record.
        /// </summary>
        private IList<(FormTraitSpreadsheetColumn Column, FormDataColumnHeader Header)> _columns;

        private EditRecordView _parentView;

        /// <summary>
        /// Container of the currently selected item; its SizeChanged subscription is removed before
        /// a new selection is tracked, so only one container is watched at a time.
        /// </summary>
        private FrameworkElement _selectedColumn;


        public HorizontalFormDataLayout() {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;

            // Both size and scroll changes go to OnScrollSizeChanged so the edge fades and buttons
            // match the current offset.
            ListScrollViewer = SpreadSheetListBox.GetDescendantByType<ScrollViewer>();
            ListScrollViewer.SizeChanged += OnScrollSizeChanged;
            ListScrollViewer.ScrollChanged += OnScrollSizeChanged;
            // Turning off content scrolling makes offsets physical rather than item-based, so the
            // pixel arithmetic in ScrollIntoView and the 100-unit button steps apply.
            ListScrollViewer.CanContentScroll = false;
            HideScrollViewerButtons(ListScrollViewer);


            HistoryScrollViewer = HistoricalListBox.GetDescendantByType<ScrollViewer>();
            // Horizontal moves in the history list are mirrored back into the main list, so either
            // list can drive scrolling.
            HistoryScrollViewer.ScrollChanged += OnHistoryScroll;
        }

        public ScrollViewer HistoryScrollViewer { get; }
        public ScrollViewer ListScrollViewer { get; }

        /// <summary>
        /// Found on first access and cached; a null result is looked up again on the next access.
        /// </summary>
        public EditRecordView ParentView => _parentView ??= FindParent();

        public double HorizontalScrollOffset {
            get => (double) GetValue(HorizontalScrollOffsetProperty);
            set => SetValue(HorizontalScrollOffsetProperty, value);
        }

        public EditRecordViewModel ViewModel {
            get => (EditRecordViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        private void OnHistoryScroll(object sender, ScrollChangedEventArgs e) {
            // Vertical history scrolling is ignored. The mirroring does not loop: the list scrolls
            // the history to the same offset, and that reports no further horizontal change.
            if (Math.Abs(e.HorizontalChange) > 0) {
                ListScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
        }

        private void OnScrollSizeChanged(object sender, EventArgs e) {
            if (ListScrollViewer.ScrollableWidth > 0) {
                // A 2-unit tolerance absorbs rounding. With ScrollableWidth 500, an offset of 499
                // hides the right fade and button, and an offset of 1 hides the left ones.
                if (ListScrollViewer.HorizontalOffset >= ListScrollViewer.ScrollableWidth - 2) {
                    RightScrollFade.Visibility = RightScrollButton.Visibility = Visibility.Hidden;
                }
                else {
                    RightScrollFade.Visibility = RightScrollButton.Visibility = Visibility.Visible;
                }

                if (ListScrollViewer.HorizontalOffset <= 2) {
                    LeftScrollFade.Visibility = LeftScrollButton.Visibility = Visibility.Hidden;
                }
                else {
                    LeftScrollFade.Visibility = LeftScrollButton.Visibility = Visibility.Visible;
                }
            }
            else {
                // Content fits without scrolling, so all four edge indicators are hidden.
                RightScrollButton.Visibility = LeftScrollButton.Visibility = LeftScrollFade.Visibility = RightScrollFade.Visibility = Visibility.Hidden;
            }

            HistoryScrollViewer.ScrollToHorizontalOffset(ListScrollViewer.HorizontalOffset);
            // Panning is enabled on the first call and left unchanged afterwards.
            if (HistoryScrollViewer.PanningMode != PanningMode.Both) {
                HistoryScrollViewer.PanningMode = PanningMode.Both;
            }
        }

        /// <summary>
        /// Dims the viewer and hides every RepeatButton in its visual tree, leaving the custom left
        /// and right buttons for stepping.
        /// </summary>
        public void HideScrollViewerButtons(ScrollViewer scrollViewer) {
            scrollViewer.Opacity = 0.75;
            IList<RepeatButton> buttons = scrollViewer.GetDescendantsByType<RepeatButton>();

            foreach (RepeatButton button in buttons) {
                button.Visibility = Visibility.Hidden;
            }
        }


        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            _columns = null;
            // Unsubscribes the old view model first so handlers never pile up. If the new
            // DataContext is not an EditRecordViewModel, ViewModel keeps the old instance without
            // a subscription.
            if (ViewModel != null) {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (DataContext is EditRecordViewModel viewModel) {
                ViewModel = viewModel;
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            Application.Current.InvokeOnUI(() => {
                if (e.PropertyName.Equals("Selected")) {
                    if (_selectedColumn != null) {
                        _selectedColumn.SizeChanged -= OnSelectedSizeChanged;
                    }

                    // Frozen traits are not scrolled to.
                    if (!ViewModel.FrozenFormTraits.Contains(ViewModel.Selected)) {
                        // A realized container is tracked and scrolled with the animation.
                        // Otherwise ListBox.ScrollIntoView brings the item into the list instead.
                        if (SpreadSheetListBox.ItemContainerGenerator.ContainerFromItem(ViewModel.Selected) is FrameworkElement frameworkElement) {
                            _selectedColumn = frameworkElement;
                            _selectedColumn.SizeChanged += OnSelectedSizeChanged;
                            ScrollIntoView(frameworkElement);
                        }
                        else {
                            SpreadSheetListBox.ScrollIntoView(ViewModel.Selected);
                        }
                    }
                }

                if (e.PropertyName.Equals("HistoricalData")) {
                    // Queued rather than run inline. Items are ordered newest RecordDate first,
                    // and live sorting reorders them when a RecordDate changes.
                    Application.Current.BeginInvokeOnUI(() => {
                        var view = new CollectionViewSource {
                            Source = ViewModel.HistoricalData,
                        };

                        view.SortDescriptions.Add(new System.ComponentModel.SortDescription("RecordDate", System.ComponentModel.ListSortDirection.Descending));
                        if (view.View is ListCollectionView listView) {
                            listView.IsLiveSorting = true;
                        }

                        HistoricalListBox.ItemsSource = view.View;
                    });
                }
            });
        }

        /// <summary>
        /// Measures the item against the list. Example: ActualWidth 800, x 700, width 150, right
        /// button 30 gives overflow 80, so the offset animates forward by 30+80+20=130. An item
        /// wider than the view plus button scrolls only button+20.
        /// </summary>
        private void ScrollIntoView(UIElement item) {
            GeneralTransform transform = item.TransformToVisual(SpreadSheetListBox);

            double x = transform.Transform(new Point()).X;
            double overflow = x + item.RenderSize.Width + RightScrollButton.ActualWidth - ActualWidth;
            if (overflow > 0) {
                if (item.RenderSize.Width + RightScrollButton.ActualWidth > ActualWidth) {
                    overflow = 0;
                }

                BeginAnimation(HorizontalScrollOffsetProperty,
                    new DoubleAnimation(ListScrollViewer.HorizontalOffset,
                        ListScrollViewer.HorizontalOffset + RightScrollButton.ActualWidth + overflow + 20,
                        new Duration(TimeSpan.FromMilliseconds(200))));
                return;
            }

            // Left case: with offset 300, left button 30 and x -50, the target is
            // 300-30-50-20=200. A positive x is clamped to 0, so the item only clears the button
            // plus a 20-unit margin.
            if (x < LeftScrollButton.ActualWidth) {
                if (x > 0) {
                    x = 0;
                }

                // Uses the to-only constructor, so the animation starts from the property's
                // current value.
                BeginAnimation(HorizontalScrollOffsetProperty,
                    new DoubleAnimation(ListScrollViewer.HorizontalOffset - LeftScrollButton.ActualWidth + x - 20,
                        new Duration(TimeSpan.FromMilliseconds(200))));
            }
        }

        /// <summary>
        /// Walks the logical Parent chain and returns null when no EditRecordView encloses this
        /// control.
        /// </summary>
        private EditRecordView FindParent() {
            var parent = Parent as FrameworkElement;
            while (parent != null) {
                if (parent is EditRecordView view) {
                    return view;
                }

                parent = parent.Parent as FrameworkElement;
            }

            return null;
        }

        /// <summary>
        /// Keeps the selected column visible when it resizes, for example as its content grows.
        /// </summary>
        private void OnSelectedSizeChanged(object sender, SizeChangedEventArgs e) {
            if (sender is UIElement item) {
                ScrollIntoView(item);
            }
        }

        /// <summary>
        /// Each click moves 100 units over 280 ms. Clamping to the scrollable range is left to
        /// ScrollToHorizontalOffset.
        /// </summary>
        private void OnScrollButtonClick(object sender, RoutedEventArgs e) {
            BeginAnimation(HorizontalScrollOffsetProperty,
                new DoubleAnimation(ListScrollViewer.HorizontalOffset + 100d, new Duration(TimeSpan.FromMilliseconds(280))));
        }

        private void OnScrollButtonLeftClick(object sender, RoutedEventArgs e) {
            BeginAnimation(HorizontalScrollOffsetProperty,
                new DoubleAnimation(ListScrollViewer.HorizontalOffset - 100d, new Duration(TimeSpan.FromMilliseconds(280))));
        }

        private static void OnDevicePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var view = (HorizontalFormDataLayout) d;
            view.ListScrollViewer.ScrollToHorizontalOffset((double) e.NewValue);
        }

        /// <summary>
        /// Returns null while no columns are realized, and nothing is cached in that case, so a
        /// later call tries again. A found list stays cached until the DataContext changes.
        /// </summary>
        public async Task<IList<(FormTraitSpreadsheetColumn Column, FormDataColumnHeader Header)>> GetColumns() {
            if (_columns == null) {
                IList<FormTraitSpreadsheetColumn> list = SpreadSheetListBox.GetDescendantsByType<FormTraitSpreadsheetColumn>();
                if (list != null && list.Count > 0) {
                    _columns = await CreateHeaders(list);
                }
            }

            return _columns;
        }

        private async Task<IList<(FormTraitSpreadsheetColumn column, FormDataColumnHeader header)>> CreateHeaders(
            IList<FormTraitSpreadsheetColumn> columns) {
            var headers = new List<(FormTraitSpreadsheetColumn column, FormDataColumnHeader header)>();
            // Headers are awaited one by one, so each pair keeps the order of its column in the
            // visual tree.
            foreach (FormTraitSpreadsheetColumn column in columns) {
                headers.Add((column, await CreateHeader(column)));
            }

            return headers;
        }

        private static async Task<FormDataColumnHeader> CreateHeader(FormTraitSpreadsheetColumn column) {
            var header = column.Tag as FormDataColumnHeader;
            // A header already stored in Tag is reused without reloading.
            if (header != null) {
                return header;
            }

            object dataContext = column.DataContext;
            // Columns not bound to a FormTraitViewModel get a null header in the pair.
            if (!(dataContext is FormTraitViewModel viewModel)) {
                return null;
            }

            // Loading runs on the thread pool. The Tag assignment happens after the await, on the
            // caller's context.
            FormDataColumnHeader loadedHeader = await Task.Run(async () => {
                var header = await FormDataColumnHeader.FromFormTrait(viewModel.FormTrait, viewModel.AppSettings.UnitSystem, viewModel.Storage);
                return header;
            });

            header = loadedHeader;
            column.Tag = header;
            return header;
        }
    }
}
