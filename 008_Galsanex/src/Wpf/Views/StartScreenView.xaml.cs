/*
 * Code-behind for the start screen that builds a clickable header row, reacts to touch and mouse
 * input on the item and jump lists, and adjusts padding around an applied-filters panel. It
 * follows the current StartScreenViewModel through DataContextChanged and rebuilds the header Grid
 * whenever the view model reports a Headers change. Each header becomes a Button whose text is
 * bound to the header's Text and underlined while IsSelected. Record-column headers also get star
 * widths and a rotating sort arrow. A mouse press records the item under the pointer, and the
 * release passes it to SelectItem. The size of the filter panel pushes the list's right padding
 * and the jump scroller's top padding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.Views; using Galsanex.Wpf.Views.Icons;
using Galsanex.Model;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(StartScreenViewModel))]
public partial class StartScreenView : IView<StartScreenViewModel>
{
    public StartScreenView()
    {
        // Subscribing before InitializeComponent means a DataContext assigned while the XAML loads
        // still reaches the handler.
        DataContextChanged += OnDataContextChanged;
        InitializeComponent();
        // These XAML paddings are the baseline that InvalidateFilterPadding restores when the
        // filter panel is hidden or empty.
        _defaultListPadding = ListBox.Padding;
        _defaultJumpFilterPadding = JumpScrollViewer.Padding;
    }

    /// <summary>
    /// The jump toggle button where the current touch began, so moves over that same button do not
    /// run its command again.
    /// </summary>
    private ToggleButton? _btn;
    private Thickness _defaultJumpFilterPadding;
    private Thickness _defaultListPadding;
    /// <summary>
    /// The data item under the pointer at mouse down, compared at mouse up so a release over a
    /// different item is ignored.
    /// </summary>
    private object? _selected;
    private ScrollViewer? ScrollViewer { get; set; }
    private StartScreenViewModel? _viewModel;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching first stops the previous view model's changes from rebuilding this header.
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (DataContext is StartScreenViewModel vm)
        {
            _viewModel = vm;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        InvalidateGridView();
    }

    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a Headers change triggers a rebuild, which is queued through BeginInvokeOnUI rather
        // than run inline.
        if (e.PropertyName.Equals(nameof(_viewModel.Headers)))
        {
            System.Mvvm.Current.BeginInvokeOnUI(InvalidateGridView);
        }
    }

    private void InvalidateGridView()
    {
        // Only the first existing button is compared with the first header; if their data contexts
        // match, the grid is left as it is.
        if (HeaderGrid.Children.Count > 0)
        {
            if (HeaderGrid.Children[0] is FrameworkElement child &&
                child.DataContext == _viewModel.Headers.FirstOrDefault())
                return;
        }

        CreateSelectableHeader(_viewModel.Headers, HeaderGrid);
    }

    /// <summary>
    /// Public and static so other views can build the same header; a supplied customizeHeaderFunc
    /// replaces CustomizeColumnHeader, which is what adds the columns and sets Grid.Column.
    /// </summary>
    public static void CreateSelectableHeader<T>(
        ICollection<T> headers,
        Grid headerGrid,
        Func<T, Grid, TextBlock, UIElement, int, FrameworkElement> customizeHeaderFunc = null) where T : IMenuItem
    {
        // Clearing columns, children and rows lets the method run repeatedly on the same grid;
        // null headers leave it empty.
        headerGrid.ColumnDefinitions.Clear();
        headerGrid.Children.Clear();
        headerGrid.RowDefinitions.Clear();
        if (headers == null)
        {
            return;
        }

        var headerIndex = 0;
        // One converter instance serves the underline binding of every header.
        var converter = new UnderlineSelectedConverter();
        headerGrid.RowDefinitions.Add(new RowDefinition());
        foreach (var header in headers)
        {
            var button = new Button
            {
                Template = ResourceKeys.GetModernButtonStyle(headerGrid),
                Padding = new Thickness(4),
                DataContext = header
            };
            var textBlock = new TextBlock
            {
                Margin = new Thickness(4, 6, 4, 6),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Helvetica"),
                FontWeight = FontWeights.Light,
                FontSize = 18,
                TextTrimming = TextTrimming.CharacterEllipsis,
                DataContext = header
            };

            textBlock.SetBinding(TextBlock.TextProperty, nameof(RecordDataColumnHeader.Text));
            textBlock.SetBinding(TextBlock.TextDecorationsProperty,
                new Binding(nameof(IMenuItem.IsSelected)) { Converter = converter });

            // The header's position picks its alignment: with three headers this gives Left,
            // Center and Right, and with one header index 0 gives Left; record headers may
            // override this afterwards.
            if (headerIndex == 0)
            {
                textBlock.TextAlignment = TextAlignment.Left;
            }
            else if (headerIndex == headers.Count - 1)
            {
                textBlock.TextAlignment = TextAlignment.Right;
            }
            else
            {
                textBlock.TextAlignment = TextAlignment.Center;
            }

            // A click runs the header's own SelectCommand with the header itself as parameter.
            button.Command = header.SelectCommand;
            button.CommandParameter = header;
            button.Content = customizeHeaderFunc == null
                ? CustomizeColumnHeader(header, headerGrid, textBlock, button, headerIndex)
                : customizeHeaderFunc(header, headerGrid, textBlock, button, headerIndex);

            headerGrid.Children.Add(button);
            headerIndex++;
        }
    }

    private static FrameworkElement CustomizeColumnHeader(
        IMenuItem header,
        Grid headerGrid,
        TextBlock headerTextBlock,
        UIElement button,
        int headerIndex)
    {
        // Adding one column per call keeps the column count equal to the header count, so
        // headerIndex places the button in its own column.
        var columnDefinition = new ColumnDefinition();
        headerGrid.ColumnDefinitions.Add(columnDefinition);
        Grid.SetColumn(button, headerIndex);

        //Change the style of the header
        headerTextBlock.Foreground = Brushes.White;
        // Plain headers return the text block itself; record headers replace it with a panel that
        // holds a sort icon.
        FrameworkElement result = headerTextBlock;

        //Add a sort icon
        if (header is RecordDataColumnHeader rec)
        {
            switch (rec.Type)
            {
                case RecordColumnHeaderType.RecordName:
                    // The name column takes 1 star, capped at 300, against 1.5 for the date
                    // column: with 600 free pixels the star total is 2.5, so name gets 240 and
                    // date 360.
                    columnDefinition.Width = new GridLength(1, GridUnitType.Star);
                    columnDefinition.MaxWidth = 300;
                    headerTextBlock.TextAlignment = TextAlignment.Left;

                    var nameWithSortIcon = AddSortIcon(headerTextBlock, rec);
                    result = nameWithSortIcon;
                    break;
                case RecordColumnHeaderType.Date:
                    columnDefinition.Width = new GridLength(1.5, GridUnitType.Star);
                    headerTextBlock.TextAlignment = TextAlignment.Left;
                    var dateWithSortIcon = AddSortIcon(headerTextBlock, rec);
                    result = dateWithSortIcon;
                    // The date content starts 100 pixels in from its column's left edge.
                    result.Margin = new Thickness(100, 0, 0, 0);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Wraps the header text and a sort arrow in a horizontal panel; the arrow's visibility binds
    /// to IsSelected of the inherited data context, and its rotation follows item.IsToggled.
    /// </summary>
    public static FrameworkElement AddSortIcon(TextBlock header, RecordDataColumnHeader item)
    {
        var rotateTransform = new RotateTransform();
        var sortIcon = new AppIconView
        {
            Icon = AppIcon.SortArrow,
            IconColor = Brushes.White,
            IconSize = 22,
            Margin = new Thickness(4),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = rotateTransform
        };
        sortIcon.SetBinding(VisibilityProperty,
            new Binding(nameof(IMenuItem.IsSelected)) { Converter = new BooleanToVisibilityConverter() });

        // Any property change on the item animates the arrow to 180 degrees when IsToggled is true
        // and to 0 otherwise, over 280 ms.
        void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            System.Mvvm.Current.BeginInvokeOnUI(() =>
            {
                var angle = (item.IsToggled ? 180 : 0);
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(angle, new Duration(TimeSpan.FromMilliseconds(280))));
            });
        }

        // The first call sets the starting angle before any change has been raised.
        OnPropertyChanged(null, null);
        item.PropertyChanged += OnPropertyChanged;

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };
        stack.Children.Add(header);
        stack.Children.Add(sortIcon);
        return stack;
    }

    /// <summary>
    /// Returns when the jump list can scroll, meaning its scrollbar is visible or its content is
    /// taller than the viewport; otherwise it remembers the entered button until the touch leaves
    /// it.
    /// </summary>
    private void OnJumpToTouchEnter(object sender, TouchEventArgs e)
    {
        //Only auto jump for the touch screen devices
        if (JumpScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible ||
            JumpBorder.ActualHeight > JumpScrollViewer.ActualHeight)
            return;

        //Only select the first, and the next one that is entered
        if (sender is ToggleButton toggleButton)
        {
            _btn = toggleButton;
            toggleButton.TouchLeave += OnJumpTouchLeave;
            e.Handled = true;
        }
    }

    private void OnJumpTouchLeave(object sender, TouchEventArgs e)
    {
        ((FrameworkElement)sender).TouchLeave -= OnJumpTouchLeave;
        _btn = null;
    }

    /// <summary>
    /// As a finger slides across other jump buttons, each one is checked and its command run, under
    /// the same scroll condition as touch enter.
    /// </summary>
    private void OnJumpToTouchMove(object sender, TouchEventArgs e)
    {
        //Only auto jump for the touch screen devices
        if (JumpScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible ||
            JumpBorder.ActualHeight > JumpScrollViewer.ActualHeight ||
            sender == _btn)
            return;

        if (sender is ToggleButton toggleButton)
        {
            toggleButton.IsChecked = true;
            toggleButton.Command?.Execute(null); //Don't await
            e.Handled = true;
        }
    }

    /// <summary>
    /// Selects only when nothing was recorded at press or the press and release hit the same item;
    /// clearing the ListBox selection before awaiting SelectItem lets the same item be chosen
    /// again.
    /// </summary>
    private async void OnLeftMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (ListBox.SelectedItem != null)
        {
            if (ListBox.SelectedItem is StartScreenItem startScreenItem)
            {
                if (_selected == null || Equals(_selected, startScreenItem))
                {
                    if (DataContext is StartScreenViewModel startScreenViewModel)
                    {
                        ListBox.SetValue(Selector.SelectedItemProperty, null);
                        await startScreenViewModel.SelectItem(startScreenItem);
                    }
                }
            }
        }
    }

    private void OnLeftMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject originalSource)
        {
            // ContainerFromElement maps the clicked element to its ListBoxItem; a press on empty
            // space yields null, so _selected becomes null.
            var obj = ItemsControl.ContainerFromElement(sender as ListBox, originalSource);
            _selected = obj is ListBoxItem item ? item.DataContext : null;
        }
    }

    private void OnListBoxLoaded(object sender, RoutedEventArgs e)
    {
        // The inner ScrollViewer exists only once the template is loaded; its RepeatButtons, the
        // scrollbar arrows, are hidden.
        ScrollViewer = ListBox.GetDescendantByType<ScrollViewer>()!;
        ScrollViewer.ScrollChanged += OnScrollChange;
        var repeatButtons = ScrollViewer.GetDescendantsByType<RepeatButton>();
        foreach (var repeatButton in repeatButtons)
        {
            repeatButton.Visibility = Visibility.Hidden;
        }
    }

    private void OnScrollChange(object sender, ScrollChangedEventArgs e)
    {
        var scrollViewer = (ScrollViewer)sender;
        if (scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
        {
            // A visible scrollbar is pulled outward by the system scrollbar width less 10: with a
            // width of 17 the right margin is -7. The gradient follows only the list's own scroll
            // viewer.
            scrollViewer.Margin = new Thickness(0, 0, -SystemParameters.VerticalScrollBarWidth + 10, 0);
            if (Equals(ScrollViewer, scrollViewer))
            {
                ScrollGradient.Visibility = Visibility.Visible;
            }
        }
        else
        {
            scrollViewer.Margin = new Thickness(0, 0, 10, 0);
            if (Equals(ScrollViewer, scrollViewer))
            {
                ScrollGradient.Visibility = Visibility.Hidden;
            }
        }
    }

    private void OnAppliedFiltersSizeChanged(object sender, SizeChangedEventArgs e)
    {
        InvalidateFilterPadding(e.NewSize);
    }

    /// <summary>
    /// When the filters are shown, their width is added to at most 5 of the list's right padding: a
    /// default of 20 with filters 120 wide gives 125.
    /// </summary>
    private void InvalidateFilterPadding(Size newSize)
    {
        if (!AppliedFilters.IsVisible ||
            newSize.IsEmpty)
        {
            ListBox.Padding = _defaultListPadding;
            JumpScrollViewer.Padding = _defaultJumpFilterPadding;
        }
        else
        {
            ListBox.Padding = new Thickness
            (
                _defaultListPadding.Left,
                _defaultListPadding.Top,
                Math.Min(_defaultListPadding.Right, 5) + newSize.Width,
                _defaultListPadding.Bottom
            );

            // The jump scroller's top becomes the list's top padding capped at 5 plus the filter
            // height: a top of 8 with filters 40 high gives 45.
            JumpScrollViewer.Padding = new Thickness
            (
                _defaultJumpFilterPadding.Left,
                Math.Min(_defaultListPadding.Top, 5) + newSize.Height,
                _defaultListPadding.Right,
                _defaultListPadding.Bottom
            );
        }
    }

    private void OnAppliedFilterVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // On a visibility change the panel's current RenderSize is reused, so hiding it restores
        // the default padding.
        InvalidateFilterPadding(AppliedFilters.RenderSize);
    }
}
