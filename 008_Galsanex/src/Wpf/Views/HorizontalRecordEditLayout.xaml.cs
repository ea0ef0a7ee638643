/*
 * Hosts a horizontally scrolling record editor built from two list boxes: the spreadsheet list and
 * a history list. Their inner ScrollViewers are found in the constructor and kept at the same
 * horizontal offset, whichever one moves. Smooth scrolling animates the HorizontalScrollOffset
 * dependency property, whose change callback forwards each value to the spreadsheet ScrollViewer;
 * the edge buttons and the selected-column tracking both scroll this way. Scroll and size events
 * show or hide the edge buttons and fades. The view model comes from DataContext, and its Selected
 * and HistoricalData changes drive scrolling and the history list's sorted view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.ViewModel;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Galsanex.Wpf.Views
{
    public partial class HorizontalRecordEditLayout
    {
        /// <summary>
        /// Acts as an animation target rather than stored state: its callback pushes each value to
        /// ListScrollViewer, because a ScrollViewer's HorizontalOffset can only be changed through
        /// methods such as ScrollToHorizontalOffset.
        /// </summary>
        public static readonly DependencyProperty HorizontalScrollOffsetProperty =
            DependencyProperty.Register("HorizontalScrollOffset", typeof(double), typeof(HorizontalRecordEditLayout),
                new PropertyMetadata(0.0, OnDevicePropertyChanged));


        /// <summary>
        /// Set from OnDataContextChanged when the DataContext is an EditRecordViewModel; it has no
        /// change callback, so assigning it directly does not subscribe to PropertyChanged.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(EditRecordViewModel),
                typeof(HorizontalRecordEditLayout), new PropertyMetadata(null));

        /// <summary>
        /// Cache for GetColumns that pairs each column element with its header; it is cleared on
        /// every DataContext change.
        /// </summary>
        private IList<(RecordTypeTraitSpreadsheetColumn, RecordDataColumnHeader)>? _columns;
        private EditRecordView? _parentView;
        /// <summary>
        /// Container of the currently selected item, kept so its SizeChanged handler can be
        /// detached when the selection moves.
        /// </summary>
        private FrameworkElement? _selectedColumn;

        public HorizontalRecordEditLayout()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;

            // The ScrollViewer inside the list box is located right after InitializeComponent, and
            // the null-forgiving operator assumes one exists; size and scroll changes both refresh
            // the edge controls and mirror the offset into the history list.
            ListScrollViewer = SpreadSheetListBox.GetDescendantByType<ScrollViewer>()!;
            ListScrollViewer.SizeChanged += OnScrollSizeChanged;
            ListScrollViewer.ScrollChanged += OnScrollSizeChanged;
            // Pixel-based scrolling makes HorizontalOffset a width in layout units rather than an
            // item index, so it can be copied to the history list and shifted by fixed amounts
            // such as 100.
            ListScrollViewer.CanContentScroll = false;
            HideScrollViewerButtons(ListScrollViewer);

            HistoryScrollViewer = HistoricalListBox.GetDescendantByType<ScrollViewer>()!;
            // Scrolling the history list feeds its offset back into the spreadsheet list, so the
            // two move together whichever one the user drags.
            HistoryScrollViewer.ScrollChanged += OnHistoryScroll;
        }

        public ScrollViewer HistoryScrollViewer { get; }
        public ScrollViewer ListScrollViewer { get; }

        /// <summary>
        /// The ??= operator only stores a non-null result, so the ancestor search repeats on each
        /// access until an EditRecordView is found.
        /// </summary>
        public EditRecordView? ParentView => _parentView ??= FindParent();

        public double HorizontalScrollOffset
        {
            get => (double) GetValue(HorizontalScrollOffsetProperty);
            set => SetValue(HorizontalScrollOffsetProperty, value);
        }

        public EditRecordViewModel? ViewModel
        {
            get => (EditRecordViewModel?) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        private void OnHistoryScroll(object sender, ScrollChangedEventArgs e)
        {
            // Ignores events with no horizontal movement, such as purely vertical scrolls, so only
            // a horizontal change in the history list moves the spreadsheet list.
            if (Math.Abs(e.HorizontalChange) > 0)
            {
                ListScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
        }

        void OnScrollSizeChanged(object sender, EventArgs e)
        {
            // A ScrollableWidth of 0 means all content fits, so every button and fade is hidden;
            // otherwise each side uses a 2-unit tolerance, so with ScrollableWidth 500 an offset
            // of 499 hides the right pair and an offset of 1 hides the left pair.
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
                RightScrollButton.Visibility = LeftScrollButton.Visibility = LeftScrollFade.Visibility = RightScrollFade.Visibility = Visibility.Collapsed;
            }


            // Runs on every size or scroll change so the history list follows the spreadsheet; its
            // PanningMode is switched to Both the first time it differs.
            HistoryScrollViewer.ScrollToHorizontalOffset(ListScrollViewer.HorizontalOffset);
            if (HistoryScrollViewer.PanningMode != PanningMode.Both)
            {
                HistoryScrollViewer.PanningMode = PanningMode.Both;
            }
        }

        public void HideScrollViewerButtons(ScrollViewer scrollViewer)
        {
            // Dims the ScrollViewer to 75% opacity and collapses every RepeatButton beneath it,
            // which removes the clickable repeat buttons of its scroll bars.
            scrollViewer.Opacity = 0.75;
            IList<RepeatButton> childs = scrollViewer.GetDescendantsByType<RepeatButton>();
            foreach (RepeatButton child in childs)
            {
                child.Visibility = Visibility.Collapsed;
            }
        }

        void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The column cache belongs to the old DataContext, so it is dropped before the new one
            // is wired up.
            _columns = null;
            if (ViewModel != null)
            {
                // Detaching from the previous view model first keeps a single subscription; if the
                // new DataContext is not an EditRecordViewModel, ViewModel keeps its old value
                // with no handler attached.
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (DataContext is EditRecordViewModel vm)
            {
                ViewModel = vm;
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Handling is passed through InvokeOnUI because both branches touch controls and the
            // ItemContainerGenerator.
            System.Mvvm.Current.InvokeOnUI(() =>
            {
                if (e.PropertyName == "Selected")
                {
                    // The SizeChanged handler moves from the old selected container to the new
                    // one, so only the current selection re-scrolls when its width changes.
                    if (_selectedColumn != null)
                    {
                        _selectedColumn.SizeChanged -= OnSelectedSizeChanged;
                    }
                    FrameworkElement? container = SpreadSheetListBox.ItemContainerGenerator.ContainerFromItem(ViewModel!.Selected) as FrameworkElement;
                    // A container exists only for generated items; when none exists, the list
                    // box's own ScrollIntoView brings the item into view instead of the edge-aware
                    // scroll below.
                    if (container != null)
                    {
                        _selectedColumn = container;
                        _selectedColumn.SizeChanged += OnSelectedSizeChanged;
                        ScrollIntoView(container);
                    }
                    else
                    {
                        SpreadSheetListBox.ScrollIntoView(ViewModel.Selected);
                    }
                }

                if (e.PropertyName == "HistoricalData")
                {
                    System.Mvvm.Current.BeginInvokeOnUI(() =>
                    {
                        // A fresh view is built each time HistoricalData changes, sorted newest
                        // RecordDate first; live sorting is turned on only when the view is a
                        // ListCollectionView.
                        CollectionViewSource viewSource = new CollectionViewSource {Source = ViewModel!.HistoricalData};
                        viewSource.SortDescriptions.Add(new SortDescription("RecordDate", ListSortDirection.Descending));
                        CollectionViewSource source = viewSource;
                        ListCollectionView collectionView = source.View as ListCollectionView;
                        if (collectionView != null)
                        {
                            collectionView.IsLiveSorting = true;
                        }

                        HistoricalListBox.ItemsSource = source.View;
                    });
                }
            });
        }

        void ScrollIntoView(UIElement item)
        {
            // x is the item's left edge in the list box's coordinates, so a negative x means the
            // item starts left of the visible area.
            GeneralTransform uiElement = item.TransformToVisual(SpreadSheetListBox);
            double x = uiElement.Transform(new Point(0, 0)).X;

            // spaceRight is how far the item's right edge plus the right button reaches past this
            // control's width; for example, with x 700, width 200, button 40 and ActualWidth 800
            // it is 140, and the offset animates forward by 40 + 140 + 20 = 200.
            double spaceRight = (x + item.RenderSize.Width + RightScrollButton.ActualWidth) - ActualWidth;
            if (spaceRight > 0)
            {
                // An item too wide to fit beside the button cannot be shown whole, so the scroll
                // is limited to the button width plus 20.
                if (item.RenderSize.Width + RightScrollButton.ActualWidth> ActualWidth)
                {
                    spaceRight = 0;
                }
                BeginAnimation(HorizontalScrollOffsetProperty,
                    new DoubleAnimation(ListScrollViewer.HorizontalOffset,
                        ListScrollViewer.HorizontalOffset + RightScrollButton.ActualWidth + spaceRight + 20,
                        new Duration(TimeSpan.FromMilliseconds(200))));
            }
            else if (x < LeftScrollButton.ActualWidth)
            {
                // An item that starts under the left button but not before the edge is treated as
                // x 0; with offset 300, button 40 and x -50 the target is 300 - 40 - 50 - 20 =
                // 190, and because the animation has no From value it starts at the property's
                // current value.
                if (x > 0)
                {
                    x = 0;
                }
                BeginAnimation(HorizontalScrollOffsetProperty,
                    new DoubleAnimation(ListScrollViewer.HorizontalOffset - LeftScrollButton.ActualWidth + x - 20,
                        new Duration(
                            TimeSpan.FromMilliseconds(
                                200))));
            }
        }

        EditRecordView? FindParent()
        {
            // Walks the logical Parent chain, not the visual tree, and returns the first
            // EditRecordView, or null when the chain ends first.
            FrameworkElement? parent = Parent as FrameworkElement;
            while (parent != null)
            {
                if (parent is EditRecordView)
                {
                    break;
                }

                parent = parent.Parent as FrameworkElement;
            }

            return parent as EditRecordView;
        }

        void OnSelectedSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Re-runs the edge-aware scroll whenever the selected column resizes, keeping it clear
            // of the scroll buttons.
            if (sender is UIElement element)
            {
                ScrollIntoView(element);
            }
        }

        void OnScrollButtonClick(object sender, RoutedEventArgs e)
        {
            // Each click animates 100 units right of the current list offset over 280 ms; the left
            // button does the same in the other direction.
            BeginAnimation(HorizontalScrollOffsetProperty,
                new DoubleAnimation(ListScrollViewer.HorizontalOffset + 100,
                    new Duration(TimeSpan.FromMilliseconds(280))));
        }

        void OnScrollButtonLeftClick(object sender, RoutedEventArgs e)
        {
            BeginAnimation(HorizontalScrollOffsetProperty,
                new DoubleAnimation(ListScrollViewer.HorizontalOffset - 100,
                    new Duration(TimeSpan.FromMilliseconds(280))));
        }

        private static void OnDevicePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            HorizontalRecordEditLayout layout = (HorizontalRecordEditLayout) d;
            // Receives every animated or directly set value of HorizontalScrollOffset and applies
            // it to the spreadsheet ScrollViewer.
            layout!.ListScrollViewer.ScrollToHorizontalOffset((double) e.NewValue);
        }

        public async Task<IList<(RecordTypeTraitSpreadsheetColumn, RecordDataColumnHeader)>> GetColumns()
        {
            // Columns are found in the visual tree on the first call; if none exist yet, _columns
            // stays null, null is returned, and the next call searches again.
            if (_columns == null)
            {
                var columns = SpreadSheetListBox.GetDescendantsByType<RecordTypeTraitSpreadsheetColumn>();
                if (columns != null && columns.Count > 0)
                {
                    _columns = await CreateHeaders(columns);
                }
            }

            return _columns;
        }

        private async Task<IList<(RecordTypeTraitSpreadsheetColumn, RecordDataColumnHeader)>> CreateHeaders(
            IList<RecordTypeTraitSpreadsheetColumn> columns)
        {
            List<(RecordTypeTraitSpreadsheetColumn, RecordDataColumnHeader)> headers =
                new List<(RecordTypeTraitSpreadsheetColumn, RecordDataColumnHeader)>();
            // Headers are awaited one at a time in column order, so each column sits beside its
            // own header at the same position.
            foreach (RecordTypeTraitSpreadsheetColumn column in columns)
            {
                headers.Add((column, await CreateHeader(column)));
            }
            return headers;
        }
        
        private static async Task<RecordDataColumnHeader> CreateHeader(RecordTypeTraitSpreadsheetColumn column)
        {
            // The column's Tag caches its header, so each column's header is built only once.
            RecordDataColumnHeader? existingHeader = column.Tag as RecordDataColumnHeader;
            if (existingHeader != null)
            {
                return existingHeader;
            }
            object? dataContext = column.DataContext;
            RecordValueEditor? viewModel = dataContext as RecordValueEditor;
            // A column whose DataContext is not a RecordValueEditor gets a null header.
            if (viewModel == null)
            {
                return null;
            }
            // FromRecordTypeTrait runs on the thread pool, reading the editor's trait, unit
            // system, unit preference and storage there.
            var newHeader = await Task.Run(async () =>
            {
                var theHeader = await RecordDataColumnHeader.FromRecordTypeTrait(viewModel.RecordTypeTrait,
                    viewModel.AppSettings.UnitSystem, viewModel.AppSettings.UnitPreference, viewModel.Storage);
                return theHeader;
            });
            existingHeader = newHeader;
            column.Tag = existingHeader;
            return existingHeader;
        }
    }
}
