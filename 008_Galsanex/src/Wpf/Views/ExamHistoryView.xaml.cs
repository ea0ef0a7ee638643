/*
 * Builds the cells of an exam history grid in code. Each row's Grid gets one bordered cell per
 * header, bound by index into the row data and sized to follow the width of the matching header
 * element. A separate frozen-column list box and the header scroll viewer are kept aligned with
 * the main list by copying its scroll offsets on every scroll, after which the frozen header is
 * shown or collapsed. Date columns render stacked month, day and optional year text through
 * ExamDateConverter. Other columns use a single text block that can turn empty values into a dash.
 * Row heights are copied to the matching frozen-column containers.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using Galsanex.ViewModel;
using Galsanex.Model;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for ExamHistoryView.xaml
    /// </summary>
    public partial class ExamHistoryView : UserControl
    {
        /// <summary>
        /// Shared by every date cell; the binding's ConverterParameter chooses which part of the
        /// date it returns.
        /// </summary>
        private static readonly ExamDateConverter DateConverter = new();
        /// <summary>
        /// Background for odd-indexed cells when CreateRowCell is given no alternate color;
        /// even-indexed cells are white.
        /// </summary>
        public static readonly Brush AlternateColor = new SolidColorBrush(Color.FromRgb(0xF1, 0xF1, 0xF1));
        public static IValueConverter EmptyStringConverter { get; } = new EmptyStringConverter();
        public const int MinFreezeWidth = 65;
        /// <summary>
        /// InvalidateFreezeColumnVisibility treats a first header column within 0.1 of this width
        /// as being at minimum width and shows the frozen header.
        /// </summary>
        public const int MinColumnWidth = 80;
        public const int MaxColumnWidth = 350;

        private readonly SelectedForegroundBrushConverter _selectedBrushConverter;
        /// <summary>
        /// Resolved on the first scroll event and reused for every later scroll.
        /// </summary>
        private ScrollViewer? _columnFreezeScrollViewer;
        /// <summary>
        /// Data item of the row last pressed with the left mouse button, or null when the press
        /// landed outside any ListBoxItem.
        /// </summary>
        private Object? _selected;

        public ExamHistoryView()
        {
            InitializeComponent();
            _selectedBrushConverter = new SelectedForegroundBrushConverter(ResourceKeys.GetBrightThemeBrush(this));
        }

        /// <summary>
        /// True only when horizontal scrolling is allowed, the content is wider than the viewport
        /// and the offset is past 10 pixels. It is false when no scroll viewer is found or the
        /// content is not a FrameworkElement.
        /// </summary>
        public bool IsHorizontalScroll
        {
            get
            {
                ScrollViewer scrollViewer = ListsBox.GetDescendantByType<ScrollViewer>();

                if (scrollViewer is not null &&
                    scrollViewer.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled &&
                    scrollViewer.Content is FrameworkElement sc)
                {
                    // Example: content 1200 wide in a 900 viewport gives false at offset 5 and
                    // true at offset 11.
                    return sc.ActualWidth > scrollViewer.ViewportWidth && scrollViewer.HorizontalOffset > 10;
                }

                return false;
            }
        }

        private void OnGridRowLoaded(object sender, RoutedEventArgs e)
        {
            var rowGrid = (Grid)sender;

            // Clear to prevent grid resets
            rowGrid.ColumnDefinitions.Clear();
            // Both collections are emptied because Loaded can fire more than once for the same
            // element; otherwise each reload would append another full set of columns and cells.
            rowGrid.Children.Clear();

            var dataContext = rowGrid.DataContext;
            // A row whose DataContext is not RecordRowData is left with no columns.
            if (dataContext is RecordRowData result)
            {
                // headerIndex is at once the grid column, the index into
                // ExamHistoryHeader.Children and the Row[...] index in the cell bindings, so the
                // nth header, column and value line up.
                int headerIndex = 0;
                foreach (var item in result.Headers)
                {
                    // This is where the data is actually rendered
                    var border = CreateRowCell(headerIndex, item, row: result);

                    var columnDefinition = new ColumnDefinition();

                    // To make sure there is room for the other alt bg color to render on it.
                    try
                    {
                        // Throws when the row has more headers than ExamHistoryHeader has
                        // children, or when the child is not a FrameworkElement. The catch logs
                        // the error and the column is still added with its default star width.
                        FrameworkElement headerColumnElement = (FrameworkElement)ExamHistoryHeader.Children[headerIndex];
                        // This handler is added again on every load of the row and is removed
                        // when the row unloads.
                        SizeChangedEventHandler headerSizeChanged = (object o, SizeChangedEventArgs args) =>
                        {
                            columnDefinition.Width = new GridLength(args.NewSize.Width);
                        };
                        headerColumnElement.SizeChanged += headerSizeChanged;
                        // Declared as null first so the lambda can refer to itself when it
                        // unsubscribes.
                        RoutedEventHandler? rowUnloaded = null;
                        rowUnloaded = (object o, RoutedEventArgs args) =>
                        {
                            headerColumnElement.SizeChanged -= headerSizeChanged;
                            rowGrid.Unloaded -= rowUnloaded;
                        };
                        rowGrid.Unloaded += rowUnloaded;
                        // The starting width is the header's current width; later header resizes
                        // update it through headerSizeChanged.
                        columnDefinition.Width = new GridLength(headerColumnElement.ActualWidth);
                    }
                    catch (Exception ex)
                    {
                        App.Logger.LogError(ex, ex.Message);
                    }

                    rowGrid.ColumnDefinitions.Add(columnDefinition);
                    rowGrid.Children.Add(border);
                    Grid.SetColumn(border, headerIndex);

                    headerIndex++;
                }

                // Keeps the frozen list's container for the same data item as tall as this row so
                // the rows of both lists line up. Items with no generated container give null and
                // are skipped.
                rowGrid.SizeChanged += (object s, SizeChangedEventArgs args) =>
                {
                    if (this.ColumnFreezeListBox.ItemContainerGenerator.ContainerFromItem(result)
                        is FrameworkElement container)
                    {
                        container.Height = rowGrid.ActualHeight;
                    }
                };
            }
        }

        /// <summary>
        /// Returns a Border for column headerIndex whose content binds to Row[headerIndex] of the
        /// border's DataContext, which is set to row.
        /// </summary>
        public static Border CreateRowCell(int headerIndex, RecordDataColumnHeader item, Brush? alternateColor = null, int fontSize = 20, RecordRowData? row = null, HorizontalAlignment horizontalAlignment = HorizontalAlignment.Center)
        {
            Border border = new()
            {
                Padding = new Thickness(0, 4, 0, 4),
                Background = headerIndex % 2 != 0 ? alternateColor ?? AlternateColor : Brushes.White,
                DataContext = row,
            };

            // For Loading on initial header creation
            if (item is not null && item.Type == RecordColumnHeaderType.Date)
            {
                StackPanel panel = new();
                border.Child = panel;
                TextBlock monthText = new()
                {
                    Margin = new Thickness(10, 4, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.Black,
                    FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                    FontSize = fontSize - 4,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };

                // All date parts bind to the same Row entry; ExamDateConverter uses
                // ConverterParameter 1, 2 or 3 to return the month abbreviation, the two-digit day
                // or the four-digit year.
                Binding monthBinding = new($"Row[{headerIndex}]")
                {
                    Converter = DateConverter,
                    ConverterParameter = 1,
                };

                monthText.SetBinding(TextBlock.TextProperty, monthBinding);
                panel.Children.Add(monthText);

                // The month is drawn at fontSize - 4 and the day at fontSize + 4, so the default
                // 20 gives 16 and 24.
                TextBlock dayText = new()
                {
                    Margin = new Thickness(10, 0, 10, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.Black,
                    FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                    FontSize = fontSize + 4,
                    FontWeight = FontWeights.Bold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                Binding dayBinding = new($"Row[{headerIndex}]")
                {
                    Converter = DateConverter,
                    ConverterParameter = 2,
                };
                dayText.SetBinding(TextBlock.TextProperty, dayBinding);
                panel.Children.Add(dayText);

                if (row != null)
                {
                    // Not the current year
                    if (row.SortDate?.Year != DateTime.Now.Year)
                    {
                        // The bottom margin moves from the day text to the year text, so the stack
                        // keeps the same bottom padding.
                        dayText.Margin = new Thickness(10, 0, 10, 0);

                        TextBlock yearText = new()
                        {
                            Margin = new Thickness(10, 0, 10, 4),
                            VerticalAlignment = VerticalAlignment.Center,
                            Foreground = Brushes.Black,
                            FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                            FontSize = 14,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        };
                        Binding yearBinding = new($"Row[{headerIndex}]")
                        {
                            Converter = DateConverter,
                            ConverterParameter = 3,
                        };
                        yearText.SetBinding(TextBlock.TextProperty, yearBinding);
                        panel.Children.Add(yearText);
                    }
                }
            }
            else
            {
                TextBlock textBlock = new()
                {
                    Margin = new Thickness(4, 4, 4, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                    FontSize = fontSize,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxHeight = 110,
                };
                Binding binding = new($"Row[{headerIndex}]");
                // If white or rendering on a white background with no background color, transform empty string to '-'
                if (Equals(alternateColor, Brushes.White) || (alternateColor is null && Equals(AlternateColor, Brushes.White)))
                {
                    binding.Converter = EmptyStringConverter;
                }
                textBlock.SetBinding(TextBlock.TextProperty, binding);
                textBlock.HorizontalAlignment = horizontalAlignment;
                border.Child = textBlock;
            }

            return border;
        }

        /// <summary>
        /// Hooks the list's inner scroll viewer so that each of its scrolls is copied to the frozen
        /// column and the header.
        /// </summary>
        private void OnListBoxLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                var boundScrollViewer = listBox.GetDescendantByType<ScrollViewer>();
                //
                // This item is needed beacase the list box's scroll list does not span to the edges
                // of the window, rather only to the edge of the list box itself.  This pad, forces
                // the listbox to resize to allow for the scroll bar to reach the edge of the app.
                // {Paddding}________________ - ScrollBar Position
                // | ListBox Items  ||         - ScrollBar Stop Point
                // |________________|         - End of ScrollBar

                boundScrollViewer.ScrollChanged += OnListBoxScrollChanged;
            }
        }

        private void OnLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject)
            {
                _selected = (ListsBox.ContainerFromElement((DependencyObject)e.OriginalSource) as ListBoxItem)?
                    .DataContext;
            }
        }

        private void OnListBoxScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // While a vertical bar is visible, a negative right margin of the system scroll bar
            // width pushes the viewer outward as the padding comment above describes; otherwise
            // the margin returns to zero.
            scrollViewer.Margin = scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible ?
                    new Thickness(0, 0, -SystemParameters.VerticalScrollBarWidth, 0) : new Thickness(0);

            if (_columnFreezeScrollViewer is null)
            {
                _columnFreezeScrollViewer = ColumnFreezeListBox.GetDescendantByType<ScrollViewer>();
                _columnFreezeScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            }

            // Only the vertical offset is copied to the frozen column, so it follows the rows but
            // stays fixed horizontally, while the header takes both offsets.
            _columnFreezeScrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset);

            // Update the header to allow for the x scroll as well as the vertical to maintain
            // proper view alignment with column 
            HeaderScrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset);
            HeaderScrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset);
            InvalidateFreezeColumnVisibility();
        }

        /// <summary>
        /// Shows ColumnHeaderFreeze when the first header column is at MinColumnWidth or the list
        /// is scrolled horizontally. It collapses the header otherwise, or when no header element
        /// exists, and assigns Visibility only when the value changes.
        /// </summary>
        private void InvalidateFreezeColumnVisibility()
        {
            FrameworkElement? firstElement = null;
            if (ExamHistoryHeader.Children.Count > 0)
            {
                firstElement = ExamHistoryHeader.Children[0] as FrameworkElement;
            }

            if (firstElement is null)
            {
                if (ColumnHeaderFreeze.Visibility != Visibility.Collapsed)
                {
                    ColumnHeaderFreeze.Visibility = Visibility.Collapsed;
                }
                return;
            }

            Visibility visibility;
            // Example: a first column 80.05 wide counts as at minimum, so the frozen header shows
            // even with no horizontal scroll.
            if (Math.Abs(firstElement.ActualWidth - MinColumnWidth) < 0.1 || IsHorizontalScroll)
            {
                visibility = Visibility.Visible;
            }
            else
            {
                visibility = Visibility.Collapsed;
            }

            if (visibility != ColumnHeaderFreeze.Visibility)
            {
                ColumnHeaderFreeze.Visibility = visibility;
            }
        }

        private void OnListBoxManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled stops WPF's default boundary feedback, which moves the
            // window when a touch pan reaches the end of the list.
            e.Handled = true;
        }
    }

    public class EmptyStringConverter : IValueConverter
    {
        /// <summary>
        /// Null, empty and whitespace-only strings become "-"; any other value, including
        /// non-strings, passes through unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string s && string.IsNullOrWhiteSpace(s))
            {
                return "-";
            }

            if (value == null)
            {
                return "-";
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns its input unchanged, so a "-" sent back is not turned into an empty string.
            return value;
        }
    }

    internal class SelectedForegroundBrushConverter : IValueConverter
    {
        private readonly Brush _unselectedBrush;

        public SelectedForegroundBrushConverter(Brush unselectedBrush)
        {
            this._unselectedBrush = unselectedBrush;
        }

        /// <summary>
        /// True gives white and false gives the brush passed to the constructor; any non-bool
        /// value, null included, also gives white.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
            {
                if ((bool)value)
                {
                    return Brushes.White;
                }
                else
                {
                    return _unselectedBrush;
                }
            }

            return Brushes.White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    internal class ExamDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter is the boxed 1, 2 or 3 set in CreateRowCell; a null parameter converts
            // to 0, which falls to the default arm and returns the value unchanged.
            int index = System.Convert.ToInt32(parameter);

            string? dateTimeString = value as string;
            DateTime time;
            // TryParse uses the thread's current culture, not the culture argument. A failed
            // parse, including a null or non-string value, leaves time at DateTime.MinValue, so
            // the day reads 01 and the year 0001 instead of throwing.
            _ = DateTime.TryParse(dateTimeString, out time);

            // 1 = Month
            // 2 = Day
            // 3 = Year
            return index switch
            {
                1 => time.ToString("MMM"),
                2 => time.ToString("dd"),
                3 => time.ToString("yyyy"),
                _ => value,
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
