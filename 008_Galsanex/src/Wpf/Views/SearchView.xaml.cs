/*
 * Code-behind for a search results view built around a SearchViewModel. When the DataContext
 * changes, it subscribes to the view model and rebuilds a grid of column header buttons from
 * SelectedColumns; each button runs that column's SelectCommand with its index. A BackgroundColor
 * dependency property pushes its brush onto the background border. Mouse down and mouse up work as
 * a pair through _preventUp, which decides whether the release selects the item under the pointer.
 * Touch handlers on the jump list check and run each toggle button a finger slides onto, unless
 * the jump list needs to scroll.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DevExpress.Xpf.Core;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Wpf.Views; using Galsanex.Wpf.Views.Icons;
using Galsanex.Model;
using Galsanex.ViewModel;
using Brush = System.Windows.Media.Brush;

namespace Galsanex.Wpf.Views
{
    public partial class SearchView
    {
        /// <summary>
        /// The toggle button a touch first entered; OnJumpToTouchMove skips it so that button is
        /// not triggered again while the finger stays on it, and OnJumpTouchLeave clears it.
        /// </summary>
        private ToggleButton? _btn;
        /// <summary>
        /// Set by OnListboxMouseDown and read by OnSelectMouseUp; true when the press landed in the
        /// left 50 px of an item or outside any item.
        /// </summary>
        private bool _preventUp;
        /// <summary>
        /// Assigned in OnDataContextChanged once the DataContext is a SearchViewModel;
        /// InvalidateColumnHeader reads it without a null check.
        /// </summary>
        private SearchViewModel _vm = null!;

        public SearchView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // The ScrollViewer is looked up inside the list box's visual tree right after
            // InitializeComponent, so its arrow buttons are hidden from the start.
            var sv = ResultsListBox.GetDescendantByType<ScrollViewer>();
            HideScrollViewerButtons(sv!);
        }

        /// <summary>
        /// Defaults to null; OnDependencyChanged applies each new value to the background border.
        /// </summary>
        public static readonly DependencyProperty BackgroundColorProperty =
           DependencyProperty.Register("BackgroundColor", typeof(Brush), typeof(SearchView), new PropertyMetadata(null, OnDependencyChanged));

        public Brush BackgroundColor
        {
            get => (Brush)GetValue(BackgroundColorProperty);
            set => SetValue(BackgroundColorProperty, value);
        }

        public Thickness ItemPadding
        {
            get => ListBorder.Margin;
            set => ListBorder.Margin = value;
        }

        /// <summary>
        /// As written, this compares the viewport height with the viewer's actual width;
        /// OnJumpSizeChanged switches scrolling between Hidden and Disabled.
        /// </summary>
        private bool JumpListRequiresScroll => JumpScrollViewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled &&
                                               JumpScrollViewer.ViewportHeight > JumpScrollViewer.ActualWidth;

        /// <summary>
        /// The AffectsMeasure, AffectsArrange and AffectsRender flags make a new value trigger a
        /// fresh layout and render pass.
        /// </summary>
        public static readonly DependencyProperty RightPanelContentProperty =
            DependencyProperty.Register("RightPanelContent", typeof(object), typeof(SearchView), 
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsArrange|FrameworkPropertyMetadataOptions.AffectsRender));

        public object RightPanelContent
        {
            get => GetValue(RightPanelContentProperty);
            set => SetValue(RightPanelContentProperty, value);
        }

        private static void OnDependencyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (SearchView)d;
            if (e.Property.Equals(BackgroundColorProperty))
            {
                view.InvalidateBackgroundColor();
            }
        }

        /// <summary>
        /// A null brush is ignored and the previous background stays, while the list box always
        /// takes the main background brush from resources rather than BackgroundColor.
        /// </summary>
        private void InvalidateBackgroundColor()
        {
            if (BackgroundColor == null) return;
            BackgroundBorder.Background = BackgroundColor;
            ResultsListBox.Background = ResourceKeys.GetMainBackgroundBrush(this);
        }

        /// <summary>
        /// Visibility.Hidden hides the RepeatButtons (the arrow buttons) but keeps their layout
        /// space, and opacity 0.8 dims the remaining scrollbar.
        /// </summary>
        public void HideScrollViewerButtons(ScrollViewer scrollViewer)
        {
            scrollViewer.Opacity = 0.8;
            var svButtons = scrollViewer.GetDescendantsByType<RepeatButton>();
            foreach (var btn in svButtons)
                btn.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The old view model is unsubscribed before the new one is subscribed, so a replaced view
        /// model no longer triggers header rebuilds.
        /// </summary>
        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;

            if (DataContext is SearchViewModel vm)
            {
                _vm = vm;
                vm.PropertyChanged += OnViewModelPropertyChanged;
            }

            InvalidateColumnHeader();
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SearchViewModel.SelectedColumns)) return;
            // The rebuild is queued on the UI thread because the change notification may be raised
            // from another thread and the method touches UI elements.
            System.Mvvm.Current.BeginInvokeOnUI(InvalidateColumnHeader);
        }

        /// <summary>
        /// Children and column definitions are both cleared first, so a null or empty
        /// SelectedColumns leaves an empty grid. For example, three columns give three definitions,
        /// each 80 to 350 px wide, with header i placed in column i.
        /// </summary>
        private void InvalidateColumnHeader()
        {
            RowColumnsGrid.Children.Clear();
            RowColumnsGrid.ColumnDefinitions.Clear();

            if (_vm.SelectedColumns == null || _vm.SelectedColumns.Length == 0) return;

            var i = 0;
            foreach (var item in _vm.SelectedColumns)
            {
                var header = CreateColumnHeader(item, i);
                RowColumnsGrid.ColumnDefinitions.Add(new ColumnDefinition() { MinWidth = 80, MaxWidth = 350 });
                RowColumnsGrid.Children.Add(header);
                Grid.SetColumn(header, i);
                ++i;
            }
        }

        /// <summary>
        /// With a Path, the text is the trait's abbreviation (or its name if there is no metadata)
        /// on one line and item.Text on the next. The icon is the item's own icon if it has one;
        /// otherwise it falls back to the path's parent icon. Without a Path and without its own
        /// icon, the header is plain text.
        /// </summary>
        private Button CreateColumnHeader(RecordDataColumnHeader item, int i)
        {
            var btn = new Button { Template = ResourceKeys.GetModernButtonStyle(this), Padding = new Thickness(4, 0, 4, 0) };
            string text;
            AppIcon? icon;
            string? iconColor;

            if(item.Path != null)
            {
                text = (item.Path.Trait.MetaData?.Abbreviation ?? item.Path.Trait.Name) + Environment.NewLine + item.Text;
                if (item.HasIcon) {
                    icon = item.Icon;
                    iconColor = item.Color;
                } else {
                    icon = item.Path.ParentIcon;
                    iconColor = item.Path.ParentColor;
                }
            }
            else
            {
                text = item.Text;
                if (item.HasIcon) {
                    icon = item.Icon;
                    iconColor = item.Color;
                } else {
                    icon = null;
                    iconColor = null;
                }
            }

            if (icon != null)
            {
                var stack = new StackPanel();
                var iconElement = new AppIconView()
                {
                    Icon = icon.Value, 
                    HorizontalAlignment = HorizontalAlignment.Left, 
                    IconSize = 22, 
                    Margin = new Thickness(4,6,4,6)
                };

                // A color equal to "#5f5f5f" is not applied, so the AppIconView keeps its default
                // color.
                if (iconColor != null && iconColor != "#5f5f5f")
                {
                    iconElement.IconColor = new SolidColorBrush(ColorHelper.CreateColorFromString(iconColor));
                }

                stack.Children.Add(iconElement);
                    
                stack.Orientation = Orientation.Horizontal;
                var textElement = new TextBlock
                {
                    Text = text,
                    Margin = new Thickness(4),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("Roboto"),
                    FontSize = 15,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    TextAlignment = TextAlignment.Left,
                    Foreground = Brushes.DimGray
                };
                stack.Children.Add(textElement);
                btn.Content = stack;
            }
            else
            {
                btn.Content = new TextBlock
                {
                    Text = text, Margin = new Thickness(10), VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("Roboto"),
                    FontSize = 15,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = HorizontalAlignment.Left, Foreground = Brushes.DimGray
                };
            }
            btn.Command = item.SelectCommand;
            // The column index is passed as the command parameter so a shared SelectCommand can
            // tell which header was clicked.
            btn.CommandParameter = i;
            return btn;
        }

        /// <summary>
        /// While the jump list needs scrolling the touch is left unhandled so the scroll viewer can
        /// pan. Otherwise the touched button is remembered and a TouchLeave handler is attached.
        /// </summary>
        private void OnJumpToTouchEnter(object sender, TouchEventArgs e)
        {
            if (JumpListRequiresScroll) return;
            if (sender is ToggleButton btn)
            {
                _btn = btn;
                btn.TouchLeave += OnJumpTouchLeave;
                e.Handled = true;
            }
        }

        private void OnJumpTouchLeave(object? sender, TouchEventArgs e)
        {
            // The handler removes itself, so each enter attaches at most one handler until the
            // matching leave.
            if (sender is FrameworkElement fe)
                fe.TouchLeave -= OnJumpTouchLeave;
            _btn = null;
        }

        private void OnJumpToTouchMove(object sender, TouchEventArgs e)
        {
            if (sender == _btn) return;
            if (JumpListRequiresScroll) return;
            
            if (sender is ToggleButton btn)
            {
                // As a finger slides across, each other button it touches is checked and its
                // command runs with a null parameter.
                btn.IsChecked = true;
                btn.Command?.Execute(null);
                e.Handled = true;
            }
        }

        private void OnPanMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The handler detaches itself, so it runs once per subscription and then re-enables
            // the viewbox.
            JumpScrollViewer.PreviewMouseUp -= OnPanMouseUp;
            JumpViewbox.IsEnabled = true;
        }

        private async void OnSelectMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_preventUp) return;
            if (e.ChangedButton == MouseButton.Left &&
                e.OriginalSource is Visual originalSource)
            {
                // Use ContainerFromElement to safely find the item container
                var container = ResultsListBox.ContainerFromElement(originalSource);
                if (container is FrameworkElement fe)
                {
                    if (fe is ListBoxItem listBoxItem)
                    {
                        var index = ResultsListBox.ItemContainerGenerator.IndexFromContainer(listBoxItem);
                        if (index >= 0)
                        {
                            ResultsListBox.SelectedIndex = index;
                        }
                    }
                }
            }

            // This runs only when the view model has no selection. If UpdateSelected still leaves
            // Selected null, the list selection is cleared so no highlighted row disagrees with
            // the view model.
            if (DataContext is SearchViewModel vm &&
                 vm.Selected == null)
            {
                if (ResultsListBox.SelectedItem is RecordViewModel record)
                    await vm.UpdateSelected(record);
                if(vm.Selected == null)
                    ResultsListBox.SelectedIndex = -1;
            }
        }

        private void OnListboxMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled blocks the list box's default mouse down handling, so
            // selection happens in OnSelectMouseUp instead.
            e.Handled = true;
            _preventUp = false;
            if (e.OriginalSource is not Visual originalSource) return;
            var listBoxItem = ResultsListBox.ContainerFromElement(originalSource) as ListBoxItem;
            if (listBoxItem != null)
            {
                var x = e.GetPosition(listBoxItem).X;
                // A press in the left 50 px of an item is passed on and the following mouse up is
                // suppressed, as is a press that hits no item.
                if (x < 50d)
                {
                    e.Handled = false;
                    _preventUp = true;
                }
            }
            else
            {
                e.Handled = false;
                _preventUp = true;
            }
        }

        private void OnJumpSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // When there is less height than the viewbox's MinHeight, scrolling is allowed with
            // the bar hidden; otherwise scrolling is disabled, which JumpListRequiresScroll reads.
            JumpScrollViewer.VerticalScrollBarVisibility = JumpScrollViewer.ActualHeight < JumpViewbox.MinHeight ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
        }
    }
}
