/*
 * Builds the form editor's list of trait rows in code and keeps a header grid lined up with them.
 * Header and row grids use the same column recipe: an optional 24 px drag-handle column when
 * fields or tabs are selected, a 30 px multi-select column, then one column per view-model header.
 * InvalidateHeaderGrid rebuilds the header when Headers changes, and OnGridRowLoaded rebuilds a
 * row's cells each time that row loads. A child-forms strip is animated open or closed from
 * ChildFormsVisible. Rows can be reordered by drag and drop, and each row's "More" button opens a
 * context menu that is built on first use.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight.Helpers;
using Mvvm.Core;
using GongSolutions.Wpf.DragDrop;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.FormDesign.Conditions;
using Galsanex.Wpf.Views.Icons;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Galsanex.Wpf.Views
{
    public partial class EditFormView : IView, IDropTarget
    {        
        /// <summary>
        /// Shared by every row's Hidden, Label and Required cells to colour their text from the
        /// bound value.
        /// </summary>
        private readonly HideForegroundConverter _hideForegroundConverter;
        /// <summary>
        /// Current view model; OnDataContextChanged replaces it and moves the PropertyChanged
        /// subscription with it.
        /// </summary>
        private EditFormViewModel _viewModel;

        public EditFormView()
        {
            // Subscribed before InitializeComponent, so a DataContext assigned while the XAML
            // loads still reaches OnDataContextChanged.
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();

            // Picks up a view model only if a DataContext is already present; otherwise the field
            // stays null until OnDataContextChanged sets it.
            _viewModel = DataContext as EditFormViewModel;
            ScrollViewer.ScrollChanged += OnScrollChange;

            _hideForegroundConverter = new HideForegroundConverter();
        }

        private void OnScrollChange(object sender, ScrollChangedEventArgs e)
        {
            var visibility = ScrollViewer.ComputedVerticalScrollBarVisibility;
        }

        /// <summary>
        /// Unsubscribes from the old view model, then subscribes to the new one if it is an
        /// EditFormViewModel. A non-matching context leaves the previous model in the field but
        /// detached. Both header and child-form state are then rebuilt and size tracking is
        /// re-armed.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel != null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

            if (e.NewValue is EditFormViewModel viewModel)
            {
                _viewModel = viewModel;
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }

            InvalidateChildFormVisibility();
            InvalidateHeaderGrid();

            // Both panels report size changes to one handler, which decides when the child forms
            // can be auto-expanded.
            ChildFormsGrid.SizeChanged += OnChildFormsSizeChanged;            
            TraitItems.SizeChanged += OnChildFormsSizeChanged;            
        }

        /// <summary>
        /// Waits until the new size, the trait list and the child-forms grid all have a positive
        /// height. It then estimates the content height as child items plus traits plus child-forms
        /// grid plus 200. If that fits inside the view, child forms exist and no vertical scrollbar
        /// shows, the strip is expanded. For example, 100 + 300 + 200 + 50 = 650 against an
        /// ActualHeight of 800 opens it.
        /// </summary>
        private void OnChildFormsSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_viewModel == null)
                return;

            if (e.NewSize.Height > 0.0 && TraitItems.ActualHeight > 0.0 && ChildFormsGrid.ActualHeight > 0)
            {
                // Once the sizes are usable, the sending panel stops reporting, so this check runs
                // for each panel only until it has measured.
                if (sender == ChildFormsGrid)
                    ChildFormsGrid.SizeChanged -= OnChildFormsSizeChanged;

                if (sender == TraitItems)
                    TraitItems.SizeChanged -= OnChildFormsSizeChanged;

                var viewHeight = ChildFormItems.ActualHeight + TraitItems.ActualHeight + 200 + ChildFormsGrid.ActualHeight;

                if (viewHeight < ActualHeight)
                {
                    if (_viewModel.ChildForms?.Count > 0 && ScrollViewer.ComputedVerticalScrollBarVisibility != Visibility.Visible)
                        _viewModel.ChildFormsVisible = true;
                    
                    // After a fit is confirmed, both subscriptions are dropped so the strip is not
                    // forced open again on later resizes.
                    ChildFormsGrid.SizeChanged -= OnChildFormsSizeChanged;
                    TraitItems.SizeChanged -= OnChildFormsSizeChanged;
                }
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The rebuilds are queued through BeginInvokeOnUI rather than run inline inside the
            // property-change notification.
            if (e.PropertyName.Equals(nameof(_viewModel.ChildFormsVisible)))
               Application.Current.BeginInvokeOnUI(InvalidateChildFormVisibility);
            else if (e.PropertyName.Equals(nameof(_viewModel.Headers)))
                Application.Current.BeginInvokeOnUI(InvalidateHeaderGrid);
        }

        private static ColumnDefinition CreateDragIconColumnDefinition()
        {
            return new ColumnDefinition {Width = new GridLength(24)};
        }

        private static ColumnDefinition CreateMultiSelectCheckBoxColumnDefinition()
        {
            return new ColumnDefinition {Width = new GridLength(30)};
        }

        /// <summary>
        /// Rebuilds the header from scratch on every call. Its columns and widths must match
        /// OnGridRowLoaded exactly, or header text will not sit above the row cells.
        /// </summary>
        private void InvalidateHeaderGrid()
        {
            HeaderGrid.ColumnDefinitions.Clear();
            HeaderGrid.Children.Clear();

            // With no view model or no headers, the header is left empty after clearing.
            if (_viewModel?.Headers == null)
                return;

            var column = 0;
            // The drag-handle column appears only when rows can be dragged, mirroring the icon
            // column in each row.
            if (_viewModel.IsFieldsSelected || _viewModel.IsTabsSelected)
            {
                HeaderGrid.ColumnDefinitions.Add(CreateDragIconColumnDefinition());
                column++;
            }
                        
            HeaderGrid.ColumnDefinitions.Add(CreateMultiSelectCheckBoxColumnDefinition());
            column++;

            foreach (var header in _viewModel.Headers)
            {
#pragma warning disable 618
                HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition());
#pragma warning restore 618

                // "More" gets a column but no caption; rows put a button there.
                if (header != "More")
                {
                    var tb = new TextBlock
                    {
                        Text = header,
                        Margin = new Thickness(4, 8, 4, 8),
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brushes.White,
                        FontFamily = new FontFamily("Helvetica"),
                        FontWeight = FontWeights.Light,
                        FontSize = 18,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    HeaderGrid.Children.Add(tb);
                    Grid.SetColumn(tb, column);
                }

                // Name gets 3.75*, Type 1.75* and More 0.55* with a 40 px minimum; every other
                // header keeps the default 1* width. For Name, Type and More after a drag column,
                // the columns are 24, 30, 3.75*, 1.75* and 0.55*.
                if (header == "Name")
                    HeaderGrid.ColumnDefinitions[column].Width = new GridLength(3.75, GridUnitType.Star);
                else if (header == "Type")
                    HeaderGrid.ColumnDefinitions[column].Width = new GridLength(1.75, GridUnitType.Star);
                else if (header == "More")
                {
                    HeaderGrid.ColumnDefinitions[column].Width = new GridLength(0.55, GridUnitType.Star);
                    HeaderGrid.ColumnDefinitions[column].MinWidth = 40;
                }
                column++;
            }
        }

        /// <summary>
        /// Animates ChildFormsBorder's height over 250 ms. When visible, the target is the child
        /// items' current height plus 50; when hidden, it is 50, which leaves the strip's collapsed
        /// band showing. The animation holds its end value, so it overrides any local Height.
        /// </summary>
        private void InvalidateChildFormVisibility()
        {
            var viewModel = _viewModel;
            if (viewModel == null)
                return;

            if (viewModel.ChildFormsVisible)
            {

                ChildFormsBorder.BeginAnimation(HeightProperty, new DoubleAnimation(ChildFormItems.ActualHeight + 50, new Duration(TimeSpan.FromMilliseconds(250))));
            }
            else
            {

                ChildFormsBorder.BeginAnimation(HeightProperty, new DoubleAnimation(50, new Duration(TimeSpan.FromMilliseconds(250))));
            }
        }

        /// <summary>
        /// Runs when a row's Grid loads and discards any previous cells, because rows can reload
        /// and the header set may have changed. The column index advances exactly as in
        /// InvalidateHeaderGrid.
        /// </summary>
        private void OnGridRowLoaded(object sender, RoutedEventArgs e)
        {
            var grid = (Grid) sender;

            grid.ColumnDefinitions.Clear();
            grid.Children.Clear();

            if (_viewModel?.Headers == null)
                return;

            var column = 0;
            if (_viewModel.IsFieldsSelected || _viewModel.IsTabsSelected)
            {
                grid.ColumnDefinitions.Add(CreateDragIconColumnDefinition());

                // The drag-handle icon shows a move cursor over the cell the user grabs.
                var icon = new AppIconView
                {
                    Icon = AppIcon.List,
                    IconSize = 24,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Background = Brushes.Transparent,
                    Cursor = Cursors.SizeAll,
                };
                grid.Children.Add(icon);
                Grid.SetColumn(icon, column);
                column++;
            }

            grid.ColumnDefinitions.Add(CreateMultiSelectCheckBoxColumnDefinition());
            var controlTemplate = Application.Current.TryFindResource("TouchCheckBox") as ControlTemplate;
            var checkBox = new CheckBox
            {
                Template = controlTemplate,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(6)
            };
            // The checkbox binds to IsChecked on the row's data context for multi-selection.
            checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
            grid.Children.Add(checkBox);
            Grid.SetColumn(checkBox, column);
            column++;

            // Each header maps to one cell builder. Unknown headers fall through to a positional
            // binding on Row.
            foreach (var header in _viewModel.Headers)
            {
#pragma warning disable 618
                grid.ColumnDefinitions.Add(new ColumnDefinition());
#pragma warning restore 618

                FrameworkElement frameworkElement;
                if (header == "More")
                {
                    var icon = new AppIconView
                    {
                        Icon = AppIcon.Cardownlist,
                        Margin = new Thickness(2, 6, 2, 8),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        IconSize = 22,
                    };

                    // The icon is grey by default and switches to the theme brush while the mouse
                    // is directly over the button.
                    var button = new Button { Template = ResourceKeys.GetModernButtonStyle(this), Content = icon };
                    button.IsMouseDirectlyOverChanged += delegate (object o, DependencyPropertyChangedEventArgs args) {
                        var newVal = (bool)args.NewValue;
                        icon.IconColor = newVal ? ResourceKeys.GetThemeBrush(this) : Brushes.DimGray;
                    };
                    button.Click += OnMoreOptionsClicked;
                    frameworkElement = button;

                }
                else if (header == "Name")
                {
                    // Hit testing is off so clicks on the name area reach the row beneath.
                    var panel = new StackPanel { Margin = new Thickness(4, 10, 4, 10), IsHitTestVisible = false };
                    frameworkElement = panel;
                   
                    var textBlock = new TextBlock
                    {
                        FontSize = 13,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Foreground = Brushes.Gray,
                        Margin = new Thickness(0,0,0,2)
                    };
                    textBlock.SetBinding(TextBlock.TextProperty, "DataTypeName");
                    panel.Children.Add(textBlock);

                    // Form-condition traits show a FormConditionItemViewModel as content instead
                    // of an editable name line.
                    if (grid.DataContext is EditFormTraitViewModel traitViewModel && ReservedTraits.IsFormCondition(traitViewModel.FormTrait))
                    { 
                        var conditionVm = new FormConditionItemViewModel(traitViewModel);
                        var content = new ContentControl {Content = conditionVm};
                        panel.Children.Add(content);
                    }                    
                    else
                    {
                    
                        var namePanel = new StackPanel { Orientation = Orientation.Horizontal };
                        // The optional layout icon depends on the row's data context, which may
                        // not be final yet, so it is added from the DataContextChanged handler.
                        namePanel.DataContextChanged += OnNamePanelDataContextChanged;
                    
                        var nameTextBlock = new TextBlock
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            FontSize = 18,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        };
                        // The Run takes the grid's data context explicitly and binds Name one way,
                        // so the trait's name is displayed but never written back.
                        var name = new Run
                        {
                            DataContext = grid.DataContext,
                            FontSize = 18
                        };
                        nameTextBlock.Inlines.Add(name);
                        name.SetBinding(Run.TextProperty, new Binding("Name") { Mode = BindingMode.OneWay });
                        namePanel.Children.Add(nameTextBlock);
                        
                        panel.Children.Add(namePanel);
                    }

                    var description = new TextBlock
                    {
                        DataContext = grid.DataContext,
                        Margin = new Thickness(5, 5, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 13,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    description.SetBinding(TextBlock.TextProperty, new Binding("Description"));
                    // The same Description value drives both the text and, through
                    // NullToVisibilityConverter, whether the line takes space.
                    description.SetBinding(VisibilityProperty, new Binding("Description") { Converter = new NullToVisibilityConverter()});
                    panel.Children.Add(description);
                }
                else if (header == "Hidden")
                {
                    // Hidden, Label and Required cells bind text and foreground to the same
                    // property, letting the converter recolour the cell from that value.
                    frameworkElement = CreateCellTextBlock();
                    frameworkElement.SetBinding(TextBlock.TextProperty, new Binding("Hidden"));
                    frameworkElement.SetBinding(TextBlock.ForegroundProperty, new Binding("Hidden") { Converter = _hideForegroundConverter });
                }
                else if (header == "Label")
                {
                    frameworkElement = CreateCellTextBlock();
                    frameworkElement.SetBinding(TextBlock.TextProperty, new Binding("LabelText"));
                    frameworkElement.SetBinding(TextBlock.ForegroundProperty, new Binding("LabelText") { Converter = _hideForegroundConverter });
                }
                else if (header == "Required")
                {
                    frameworkElement = CreateCellTextBlock();
                    frameworkElement.SetBinding(TextBlock.TextProperty, new Binding("Required"));
                    frameworkElement.SetBinding(TextBlock.ForegroundProperty, new Binding("Required") { Converter = _hideForegroundConverter });
                }
                else
                {
                    frameworkElement = CreateCellTextBlock();
                    // The index counts the drag and checkbox columns too. With the drag column and
                    // headers Name, Type, Label, Type sits at column 3 and binds Row[3].
                    frameworkElement.SetBinding(TextBlock.TextProperty, new Binding($"Row[{column}]"));
                }

                grid.Children.Add(frameworkElement);

                if (header == "Name")
                    grid.ColumnDefinitions[column].Width = new GridLength(3.75, GridUnitType.Star);
                else if (header == "Type")
                    grid.ColumnDefinitions[column].Width = new GridLength(1.75, GridUnitType.Star);
                else if (header == "More")
                {
                    grid.ColumnDefinitions[column].Width = new GridLength(0.55, GridUnitType.Star);
                    // Applies the header's 40 px minimum to the matching header column. If the
                    // header has too few columns, it is rebuilt once, and a remaining mismatch is
                    // logged rather than thrown.
                    if (HeaderGrid.ColumnDefinitions.Count <= column)
                    {
                        InvalidateHeaderGrid();
                    }
                    if (HeaderGrid.ColumnDefinitions.Count > column)
                        HeaderGrid.ColumnDefinitions[column].MinWidth = 40;
                    else
                        App.Logger.Error("Header does not match row item");
                }

                Grid.SetColumn(frameworkElement, column);
                column++;
            }
        }

        /// <summary>
        /// One-shot handler: the first time the panel's context is a trait view model, it
        /// unsubscribes. Only for FileWithRepeaterTable traits does it insert an icon ahead of the
        /// name, with colour and glyph bound to RelatedFormColor and RelatedFormIcon.
        /// </summary>
        private void OnNamePanelDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is StackPanel panel)
            { 
                if (panel.DataContext is EditFormTraitViewModel viewModel)
                {
                    panel.DataContextChanged -= OnNamePanelDataContextChanged;
                    
                    if (viewModel.Trait?.DataType == DataType.FileWithRepeaterTable)
                    {
                        var layoutIcon = new AppIconView()
                        {
                            IconSize = 20,
                            Margin = new Thickness(4, 4, 6, 4),
                        };                    
                        layoutIcon.SetBinding(AppIconView.IconColorProperty, nameof(viewModel.RelatedFormColor));
                        layoutIcon.SetBinding(AppIconView.IconProperty, nameof(viewModel.RelatedFormIcon));
                        
                        // Inserted at index 0 so the icon sits to the left of the name in the
                        // horizontal panel.
                        panel.Children.Insert(0, layoutIcon);
                    }                    
                }
            }
        }

        /// <summary>
        /// Common look for plain text cells; callers add their own bindings.
        /// </summary>
        private static TextBlock CreateCellTextBlock()
        {
            return new TextBlock
            {
                Margin = new Thickness(4, 8, 4, 8),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 17,
                TextTrimming = TextTrimming.CharacterEllipsis                
            };
        }

        /// <summary>
        /// Builds the context menu only on the first click and stores it on the button for reuse. A
        /// disabled bold item shows the trait's name, followed by a separator and one entry per
        /// MenuItems element. Entries take text, icon, colour, command and visibility from bindings
        /// on that element, so later changes to an element show in the menu.
        /// </summary>
        private void OnMoreOptionsClicked(object sender, RoutedEventArgs e)
        {
            var frameworkElement = (FrameworkElement)sender;

            if (frameworkElement.ContextMenu == null)
            {
                var contextMenu = new ContextMenu { Background = Brushes.White };
                frameworkElement.ContextMenu = contextMenu;

                if (frameworkElement.DataContext is EditFormTraitViewModel viewModel)
                {
                    var textBlock = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(2), Foreground = Brushes.Black, DataContext = viewModel };
                    textBlock.SetBinding(TextBlock.TextProperty, new Binding("Name"));
                    contextMenu.Items.Add(new MenuItem { IsEnabled = false, Header = textBlock });
                    contextMenu.Items.Add(new Separator());

                    foreach (var menuItem in viewModel.MenuItems)
                    {
                        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 20, Margin = new Thickness(8)};
                        text.SetBinding(TextBlock.TextProperty, new Binding("Text"));
                        var textMenuItem = new MenuItem { Header = text, DataContext = menuItem };

                        var appIconView = new AppIconView
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            IconSize = 18
                        };

                        textMenuItem.Icon = appIconView;
                        appIconView.SetBinding(AppIconView.IconProperty, new Binding { Path = new PropertyPath("Icon") });
                        appIconView.SetBinding(AppIconView.IconColorProperty, new Binding { Path = new PropertyPath("Color") });
                        
                        textMenuItem.SetBinding(MenuItem.CommandProperty, new Binding {Path = new PropertyPath("SelectCommand")});
                        textMenuItem.SetBinding(VisibilityProperty, new Binding { Path = new PropertyPath("IsVisible"), Converter = new BooleanToVisibilityConverter() });
                        
                        contextMenu.Items.Add(textMenuItem);
                    }
                }
            }

            // The menu is opened in code because the button's click, not a right-click, is the
            // trigger.
            frameworkElement.ContextMenu.IsOpen = true;

            // The button's parent is the row grid, and if that grid sits directly in a Border, the
            // border's Tag is "True" while the menu is open and "False" once it closes.
            if (frameworkElement.Parent is FrameworkElement grid)
            {
                var item = grid.Parent;
                if (item is Border border)
                {
                    border.Tag = "True";
                    frameworkElement.ContextMenu.Closed += (o, args) => { border.Tag = "False"; };
                }
            }
        }        

        /// <summary>
        /// Re-runs the height animation so an open strip follows the child items' new height.
        /// </summary>
        private void OnChildFormSizeChanged(object sender, SizeChangedEventArgs e)
        {   
            InvalidateChildFormVisibility();
        }

        /// <summary>
        /// Marked handled so mouse-enter over the child-forms background stops routing there.
        /// </summary>
        private void OnChildFormBackgroundMouseEnter(object sender, MouseEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Marked handled so presses on the child-forms background do not route on to elements
        /// below.
        /// </summary>
        private void OnChildFormBackgroundMousePress(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Allows a move with an insertion marker only when a trait row is dragged over another
        /// trait row; any other payload or target is left unaccepted.
        /// </summary>
        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            if (dropInfo.Data is EditFormTraitViewModel && dropInfo.TargetItem is EditFormTraitViewModel)
            {
                dropInfo.Effects = DragDropEffects.Move;
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
            }
        }

        async void IDropTarget.Drop(IDropInfo dropInfo)
        {
            // The casts assume the drag payload and target are trait view models, the combination
            // DragOver accepts for a move.
            var dragViewModel = (EditFormTraitViewModel)dropInfo.Data;
            var dropViewModel = (EditFormTraitViewModel)dropInfo.TargetItem;

            // A drop with neither the before nor the after flag leaves the order unchanged.
            if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.BeforeTargetItem))
                await dragViewModel.MoveBelow(dropViewModel);
            else if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem))
                await dragViewModel.MoveAbove(dropViewModel);
        }

        /// <summary>
        /// Entering and leaving need no handling; all feedback is set in DragOver.
        /// </summary>
        void IDropTarget.DragEnter(IDropInfo dropInfo) { }
        void IDropTarget.DragLeave(IDropInfo dropInfo) { }
    }
}
