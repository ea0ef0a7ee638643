/*
 * Edits a record type as a table of trait rows, built in code because the column set changes with
 * the view model's Headers list. When the DataContext changes, the view follows the new view
 * model's property changes and rebuilds the header grid and the child-form panel height. Each row
 * grid rebuilds its own cells when loaded, using the same column order and star widths as the
 * header, so the two line up by column index. Per-row "more" buttons open a context menu built
 * from the item's menu items. Drag and drop of trait rows is handled through IDropTarget, which
 * calls the item's move methods.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Wpf.Views; using Galsanex.Wpf.Views.Icons;
using GongSolutions.Wpf.DragDrop;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign.Conditions;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MenuItemViewModel = Galsanex.ViewModel.MenuItem;
using Path = System.IO.Path;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(EditRecordTypeViewModel))]
public partial class EditRecordTypeView : IDropTarget
{
    /// <summary>
    /// One converter instance is shared by every row's Hidden, Label and Required foreground
    /// bindings rather than created per cell.
    /// </summary>
    readonly HideForegroundConverter _hideForegroundConverter;
    /// <summary>
    /// Cached so the PropertyChanged handler can be detached from the old view model when the
    /// DataContext changes.
    /// </summary>
    EditRecordTypeViewModel _viewModel;

    public EditRecordTypeView()
    {
        // Subscribed before InitializeComponent so a DataContext assigned while the XAML loads
        // still runs the handler and the first layout pass.
        DataContextChanged += OnDataContextChanged;

		InitializeComponent();

		// Picks up a DataContext that was already present; if none is set yet this stays null and
		// every handler that reads it returns early.
		_viewModel = DataContext as EditRecordTypeViewModel;

        ScrollViewer.ScrollChanged += OnScrollChange;

        _hideForegroundConverter = new HideForegroundConverter();
    }

    void OnScrollChange(object sender, ScrollChangedEventArgs e)
    {
        var visibility = ScrollViewer.ComputedVerticalScrollBarVisibility;
    }

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching first keeps an old view model from triggering rebuilds of this view after it
        // is replaced.
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        // A DataContext of another type leaves the previous reference in place, but it is no
        // longer listened to.
        if (e.NewValue is EditRecordTypeViewModel { } viewModel)
        {
            _viewModel = viewModel;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        // Both rebuilds run right away so the header and child-form panel match the new view model
        // before any property change arrives.
        InvalidateChildFormVisibility();
        InvalidateHeaderGrid();

        // These handlers run the one-time auto-expand check below again for the new view model;
        // they remove themselves once it has been decided.
        ChildFormsGrid.SizeChanged += OnChildFormsSizeChanged;
        TraitItems.SizeChanged += OnChildFormsSizeChanged;
    }

    /// <summary>
    /// Decides once, after layout, whether the child-forms panel should open on its own because
    /// everything fits without scrolling.
    /// </summary>
    void OnChildFormsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_viewModel is null)
            return;

        // The check waits until both the trait list and the child-forms grid have real heights;
        // earlier zero-height passes are ignored.
        if (e.NewSize.Height > 0 && TraitItems.ActualHeight > 0 && ChildFormsGrid.ActualHeight > 0)
        {
            // Only the handler on the control that raised this event is removed here; the other
            // stays until its own control reports a height.
            if (sender == ChildFormsGrid)
                ChildFormsGrid.SizeChanged -= OnChildFormsSizeChanged;

            if (sender == TraitItems)
                TraitItems.SizeChanged -= OnChildFormsSizeChanged;

            // Example: child forms 100 + traits 300 + 200 margin + child-forms grid 50 = 650,
            // which is under a view height of 800, so the content counts as fitting.
            if (ChildFormItems.ActualHeight + TraitItems.ActualHeight + 200 + ChildFormsGrid.ActualHeight < ActualHeight)
            {
                // Expanding needs at least one child form and no visible vertical scroll bar; a
                // null ChildForms list fails the comparison and leaves the panel closed.
                if (_viewModel.ChildForms?.Count > 0 && ScrollViewer.ComputedVerticalScrollBarVisibility != Visibility.Visible)
                {
                    _viewModel.ChildFormsVisible = true;
                }

                // Once content fits, both handlers are removed, so later resizes never reopen the
                // panel automatically.
                ChildFormsGrid.SizeChanged -= OnChildFormsSizeChanged;
                TraitItems.SizeChanged -= OnChildFormsSizeChanged;
            }
        }
    }

    void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Both rebuilds are queued through BeginInvokeOnUI rather than run inline in the
        // property-change callback.
        if (e.PropertyName == nameof(EditRecordTypeViewModel.ChildFormsVisible))
        {
            System.Mvvm.Current.BeginInvokeOnUI(InvalidateChildFormVisibility);
        }
        else if (e.PropertyName == nameof(EditRecordTypeViewModel.Headers))
        {
            System.Mvvm.Current.BeginInvokeOnUI(InvalidateHeaderGrid);
        }
    }

    /// <summary>
    /// Fixed 24-unit column for the drag handle; shared by the header and every row so their column
    /// indexes match.
    /// </summary>
    static ColumnDefinition CreateDragIconColumnDefinition()
        => new()
           {
               Width = new GridLength(24)
           };

    /// <summary>
    /// Fixed 30-unit column for the row selection check box, present in both the header and each
    /// row.
    /// </summary>
    static ColumnDefinition CreateMultiSelectCheckBoxColumnDefinition()
        => new()
           {
               Width = new GridLength(30)
           };

    /// <summary>
    /// Rebuilds the header from scratch, so stale columns from a previous Headers list never
    /// remain.
    /// </summary>
    void InvalidateHeaderGrid()
    {
        HeaderGrid.ColumnDefinitions.Clear();
        HeaderGrid.Children.Clear();

        if (_viewModel?.Headers is null)
            return;

        // i tracks the grid column index, which starts after the drag and check-box columns that
        // come before the named headers.
        int i = 0;

        // The drag column appears only in fields or tabs mode, matching the drag handle that
        // OnGridRowLoaded adds to rows in those modes.
        if (_viewModel.IsFieldsSelected || _viewModel.IsTabsSelected)
        {
            HeaderGrid.ColumnDefinitions.Add(CreateDragIconColumnDefinition());
            i++;
        }

        HeaderGrid.ColumnDefinitions.Add(CreateMultiSelectCheckBoxColumnDefinition());
        i++;

        foreach (string header in _viewModel.Headers)
        {
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // The More header gets a column but no text, so it shows as a blank header cell.
            if (header != RecordTypeTraitItemViewModel.MoreHeader)
            {
                var text = new TextBlock
                               {
                                   Text = header,
                                   Margin = new Thickness(4, 8, 4, 8),
                                   VerticalAlignment = VerticalAlignment.Center,
                                   Foreground = Brushes.White,
                                   FontFamily = new FontFamily("Helvetica"),
                                   FontWeight = FontWeights.Light,
                                   FontSize = 18,
                                   TextTrimming = TextTrimming.CharacterEllipsis
                               };

                HeaderGrid.Children.Add(text);
                Grid.SetColumn(text, i);
            }

            // Columns with no special case keep the default 1* width. Example with fields selected
            // and headers Name, Type, More: columns 0 and 1 are fixed, then 3.75*, 1.75* and
            // 0.55*.
            if (header == RecordTypeTraitItemViewModel.NameHeader)
            {
                // Always make the name wider
                HeaderGrid.ColumnDefinitions[i].Width = new GridLength(3.75, GridUnitType.Star);
            }
            else if (header == RecordTypeTraitItemViewModel.TypeHeader)
            {
                // Keep the type a reasonable size
                HeaderGrid.ColumnDefinitions[i].Width = new GridLength(1.75, GridUnitType.Star);
            }
            else if (header == RecordTypeTraitItemViewModel.MoreHeader)
            {
                // Give the header a minimum width so that it's clickable
                HeaderGrid.ColumnDefinitions[i].Width = new GridLength(0.55, GridUnitType.Star);
                // The 40-unit floor keeps the More column from shrinking to a width that can't be
                // clicked.
                HeaderGrid.ColumnDefinitions[i].MinWidth = 40;
            }

            i++;
        }
    }

    /// <summary>
    /// Animates the child-forms border over 250 ms to the list's current height plus 50, or down to
    /// 50 when hidden.
    /// </summary>
    void InvalidateChildFormVisibility()
    {
        EditRecordTypeViewModel viewModel = _viewModel;
        if (viewModel is null)
            return;

        // Example: a child form list 180 high animates the border to 230; collapsing always
        // targets 50, leaving a 50-unit strip visible.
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
    /// Runs per row grid on load and builds its cells in code, using the row's DataContext, a trait
    /// item, as the source for bindings.
    /// </summary>
    void OnGridRowLoaded(object sender, RoutedEventArgs e)
    {
        var grid = (Grid)sender;
        grid.ColumnDefinitions.Clear();
        grid.Children.Clear();

        if (_viewModel?.Headers is null)
            return;

        int column = 0;

        // This condition must stay the same as in InvalidateHeaderGrid, or every later row column
        // would be offset by one against the header.
        if (_viewModel.IsFieldsSelected || _viewModel.IsTabsSelected)
        {
            grid.ColumnDefinitions.Add(CreateDragIconColumnDefinition());

            var image = new AppIconView
                        {
                            Icon = AppIcon.DotsHandle,
                            IconSize = 24,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Background = Brushes.Transparent,
                            Cursor = Cursors.SizeAll
                        };

            grid.Children.Add(image);
            Grid.SetColumn(image, column);
            column++;
        }

        grid.ColumnDefinitions.Add(CreateMultiSelectCheckBoxColumnDefinition());

        var checkBoxStyle = Application.Current.TryFindResource("TouchCheckBox") as ControlTemplate;
        var checkBox = new CheckBox
                           {
                               Template = checkBoxStyle,
                               VerticalAlignment = VerticalAlignment.Center,
                               HorizontalAlignment = HorizontalAlignment.Center,
                               Padding = new Thickness(6),
                           };

        // Binds to IsChecked on the row's inherited DataContext, so selection state lives on the
        // item rather than on the check box.
        checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
        grid.Children.Add(checkBox);
        Grid.SetColumn(checkBox, column);
        column++;

        foreach (string header in _viewModel.Headers)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            FrameworkElement element;

            // Each branch below builds one cell element; the shared code after the branches places
            // it and sets its width.
            if (header == RecordTypeTraitItemViewModel.MoreHeader)
            {
                var moreOptionsIcon = new AppIconView
                                      {
                                          Icon = AppIcon.MoreVertical,
                                          Margin = new Thickness(2, 6, 2, 8),
                                          VerticalAlignment = VerticalAlignment.Center,
                                          HorizontalAlignment = HorizontalAlignment.Center,
                                          IconSize = 22
                                      };

                // The button's DataContext is inherited from the row grid, which
                // OnMoreOptionsClicked relies on to find the item for the menu.
                var cellButton = new Button
                                 {
                                     Template = ResourceKeys.GetModernButtonStyle(this),
                                     Content = moreOptionsIcon
                                 };

                // Uses the theme brush when the pointer is directly over the button and dim gray
                // otherwise.
                cellButton.IsMouseDirectlyOverChanged += (_, args) => {
                    bool newValue = (bool)args.NewValue;
                    moreOptionsIcon.IconColor = newValue ? ResourceKeys.GetThemeBrush(this) : Brushes.DimGray;
                };

                cellButton.Click += OnMoreOptionsClicked;

                element = cellButton;
            }
            else if (header == RecordTypeTraitItemViewModel.NameHeader)
            {
                // Hit testing is off so clicks on the name area pass through the text to the row
                // beneath.
                var cell = new StackPanel
                           {
                               Margin = new Thickness(4, 10, 4, 10),
                               IsHitTestVisible = false
                           };

                element = cell;

                var dataTypeTextBlock = new TextBlock
                                        {
                                            FontSize = 13,
                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                            Foreground = Brushes.Gray,
                                            Margin = new Thickness(0, 0, 0, 2)
                                        };

                dataTypeTextBlock.SetBinding(TextBlock.TextProperty, nameof(RecordTypeTraitItemViewModel.DataTypeName));
                cell.Children.Add(dataTypeTextBlock);

                // Traits that are form conditions show a conditions view model in place of the
                // name; the ContentControl renders it using the template WPF resolves for that
                // type.
                if (grid.DataContext is RecordTypeTraitItemViewModel item && item.RecordTypeTrait.IsFormCondition())
                {
                    var conditionsItem = new RecordTypeConditionItemViewModel(item);
                    var content = new ContentControl
                                  {
                                      Content = conditionsItem
                                  };

                    cell.Children.Add(content);
                }
                else
                {
                    // Simulate a binding to a 2D array (there's
                    // no MultiBinding for dense 2D arrays) by
                    // giving every cell the same DataContext
                    // as the entire row
                    var namePanel = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal
                                    };

                    // Whether to add a form icon is decided once the panel's inherited DataContext
                    // arrives, in OnNamePanelDataContextChanged.
                    namePanel.DataContextChanged += OnNamePanelDataContextChanged;

                    var nameTextBlock = new TextBlock
                                        {
                                            VerticalAlignment = VerticalAlignment.Center,
                                            FontSize = 18,
                                            TextTrimming = TextTrimming.CharacterEllipsis
                                        };

                    var run = new Run
                              {
                                  DataContext = grid.DataContext,
                                  FontSize = 18
                              };

                    nameTextBlock.Inlines.Add(run);
                    // OneWay, so the row only displays the name and never writes back to the item.
                    run.SetBinding(Run.TextProperty, new Binding(nameof(RecordTypeTraitItemViewModel.Name)) { Mode = BindingMode.OneWay });
                    namePanel.Children.Add(nameTextBlock);

                    cell.Children.Add(namePanel);
                }

                var descriptionText = new TextBlock
                                      {
                                          DataContext = grid.DataContext,
                                          Margin = new Thickness(5, 5, 0, 0),
                                          VerticalAlignment = VerticalAlignment.Center,
                                          FontSize = 13,
                                          TextTrimming = TextTrimming.CharacterEllipsis
                                      };

                descriptionText.SetBinding(TextBlock.TextProperty, nameof(RecordTypeTraitItemViewModel.Description));

                // The description row collapses via the converter when Description is null, so
                // items without one take up less height.
                descriptionText.SetBinding(VisibilityProperty,
                                           new Binding(nameof(RecordTypeTraitItemViewModel.Description))
                                           {
                                               Converter = new NullToVisibilityConverter()
                                           });

                cell.Children.Add(descriptionText);
            }
            else if (header == RecordTypeTraitItemViewModel.HiddenHeader)
            {
                element = CreateCellTextBlock();
                element.SetBinding(TextBlock.TextProperty, nameof(RecordTypeTraitItemViewModel.Hidden));
                element.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(RecordTypeTraitItemViewModel.Hidden)) { Converter = _hideForegroundConverter });
            }
            else if (header == RecordTypeTraitItemViewModel.LabelHeader)
            {
                element = CreateCellTextBlock();
                element.SetBinding(TextBlock.TextProperty, nameof(RecordTypeTraitItemViewModel.LabelText));
                element.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(RecordTypeTraitItemViewModel.LabelText)) { Converter = _hideForegroundConverter });
            }
            else if (header == RecordTypeTraitItemViewModel.RequiredHeader)
            {
                element = CreateCellTextBlock();
                element.SetBinding(TextBlock.TextProperty, nameof(RecordTypeTraitItemViewModel.Required));
                element.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(RecordTypeTraitItemViewModel.Required)) { Converter = _hideForegroundConverter });
            }
            else
            {
                element = CreateCellTextBlock();
                // The fallback binds to Row by the absolute grid column, which counts the drag and
                // check-box columns. Example: with the drag column shown, the first header column
                // binds Row[2].
                element.SetBinding(TextBlock.TextProperty, $"Row[{column}]");
            }

            grid.Children.Add(element);

            // These widths match the header grid; changing one side without the other misaligns
            // the columns.
            if (header == RecordTypeTraitItemViewModel.NameHeader)
            {
                // Always make the name wider
                grid.ColumnDefinitions[column].Width = new GridLength(3.75, GridUnitType.Star);
            }
            else if (header == RecordTypeTraitItemViewModel.TypeHeader)
            {
                // Keep the type a reasonable size
                grid.ColumnDefinitions[column].Width = new GridLength(1.75, GridUnitType.Star);
            }
            else if (header == RecordTypeTraitItemViewModel.MoreHeader)
            {
                // Keep the more column a reasonable size
                grid.ColumnDefinitions[column].Width = new GridLength(0.55, GridUnitType.Star);

                // Both rows need to match definitions
                if (HeaderGrid.ColumnDefinitions.Count <= column)
                {
                    // A row can load before the header is built; rebuilding the header here gives
                    // it enough columns to apply the matching minimum width.
                    InvalidateHeaderGrid();
                }

                if (HeaderGrid.ColumnDefinitions.Count > column)
                {
                    // Give the table a minimum width so that it stays clickable when smaller
                    HeaderGrid.ColumnDefinitions[column].MinWidth = 40;
                }
                else
                {
                    // If the header still has too few columns after the rebuild, the minimum width
                    // is skipped and only an error is logged.
                    App.Logger.LogError("Header does not match row item");
                }
            }

            Grid.SetColumn(element, column);
            column++;
        }
    }

    /// <summary>
    /// Fires when the name panel receives its DataContext; the handler detaches after the first
    /// trait item it sees, so at most one icon is inserted.
    /// </summary>
    void OnNamePanelDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is StackPanel { DataContext: RecordTypeTraitItemViewModel item } namePanel)
        {
            namePanel.DataContextChanged -= OnNamePanelDataContextChanged;

            // Only traits with the Form data type get the related form's icon, inserted at index 0
            // so it appears left of the name.
            if (item.Trait?.DataType == DataType.Form)
            {
                var icon = new AppIconView
                           {
                               IconSize = 20,
                               Margin = new Thickness(4, 4, 6, 4)
                           };

                icon.SetBinding(AppIconView.IconColorProperty, nameof(RecordTypeTraitItemViewModel.RelatedFormColor));
                icon.SetBinding(AppIconView.IconProperty, nameof(RecordTypeTraitItemViewModel.RelatedFormIcon));
                namePanel.Children.Insert(0, icon);
            }
        }
    }

    /// <summary>
    /// Shared look for plain text cells; callers bind its Text and sometimes its Foreground.
    /// </summary>
    static TextBlock CreateCellTextBlock()
        => new()
           {
               Margin = new Thickness(4, 8, 4, 8),
               VerticalAlignment = VerticalAlignment.Center,
               FontSize = 17,
               TextTrimming = TextTrimming.CharacterEllipsis
           };

    /// <summary>
    /// Builds the row's menu on the first click and stores it on the button, so later clicks reopen
    /// the same menu instead of building a new one.
    /// </summary>
    void OnMoreOptionsClicked(object sender, RoutedEventArgs e)
    {
        var b = (FrameworkElement)sender;

        if (b.ContextMenu is null)
        {
            var menu = new ContextMenu
                       {
                           Background = Brushes.White
                       };

            b.ContextMenu = menu;

            // If the button's DataContext is not a trait item, the menu is attached but stays
            // empty.
            if (b.DataContext is RecordTypeTraitItemViewModel item)
            {
                var titleTextBlock = new TextBlock
                                     {
                                         FontSize = 20,
                                         FontWeight = FontWeights.Bold,
                                         Margin = new Thickness(2),
                                         Foreground = Brushes.Black,
                                         DataContext = item
                                     };

                titleTextBlock.SetBinding(TextBlock.TextProperty, nameof(RecordTypeTraitItemViewModel.Name));

                // A disabled item with the trait's name works as a title that can't be chosen.
                var menuTitle = new MenuItem
                                {
                                    IsEnabled = false,
                                    Header = titleTextBlock
                                };

                menu.Items.Add(menuTitle);
                menu.Items.Add(new Separator());

                foreach (var menuItem in item.MenuItems)
                {
                    var itemText = new TextBlock
                                   {
                                       VerticalAlignment = VerticalAlignment.Center,
                                       FontSize = 20,
                                       Margin = new Thickness(8)
                                   };

                    itemText.SetBinding(TextBlock.TextProperty, nameof(MenuItemViewModel.Text));

                    // Each menu entry binds to its own menu item view model through DataContext,
                    // separate from the row's item.
                    var itemMenu = new MenuItem
                                   {
                                       Header = itemText,
                                       DataContext = menuItem
                                   };

                    var itemIcon = new AppIconView
                                   {
                                       HorizontalAlignment = HorizontalAlignment.Center,
                                       VerticalAlignment = VerticalAlignment.Center,
                                       IconSize = 18
                                   };

                    itemIcon.SetBinding(AppIconView.IconProperty, nameof(MenuItemViewModel.Icon));
                    itemIcon.SetBinding(AppIconView.IconColorProperty, nameof(MenuItemViewModel.Color));
                    itemMenu.Icon = itemIcon;

                    itemMenu.SetBinding(MenuItem.CommandProperty, nameof(MenuItemViewModel.SelectCommand));
                    // Entries whose IsVisible is false are collapsed rather than removed, so
                    // visibility can change after the menu has been built.
                    itemMenu.SetBinding(VisibilityProperty, new Binding(nameof(MenuItemViewModel.IsVisible)) { Converter = new BooleanToVisibilityConverter() });
                    menu.Items.Add(itemMenu);
                }
            }
        }

        b.ContextMenu.IsOpen = true;

        // Walks up from button to row grid to its Border; the strings "True" and "False" in Tag
        // mark whether this row's menu is open.
        if (b.Parent is FrameworkElement grid)
        {
            DependencyObject border = grid.Parent;

            if (border is Border childBorder)
            {
                childBorder.Tag = "True";

                // The Tag is reset to "False" when the menu closes.
                b.ContextMenu.Closed += (_, _) => {
                    childBorder.Tag = "False";
                };
            }
        }
    }

    /// <summary>
    /// Resizing the child-form content restarts the height animation so the border follows the
    /// list's new height.
    /// </summary>
    void OnChildFormSizeChanged(object sender, SizeChangedEventArgs e)
    {
        InvalidateChildFormVisibility();
    }

    void OnChildFormBackgroundMouseEnter(object sender, MouseEventArgs e)
    {
        // Marking the event handled stops it from routing further up from the child-form
        // background.
        e.Handled = true;
    }

    /// <summary>
    /// Marks the mouse press handled so it stops routing further up from the child-form background.
    /// </summary>
    void OnChildFormBackgroundMousePress(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    void IDropTarget.DragOver(IDropInfo dropInfo)
    {
        // A move is offered only when both the dragged data and the item under the pointer are
        // trait items; in every other case Effects is left unset.
        if (dropInfo.Data is RecordTypeTraitItemViewModel && dropInfo.TargetItem is RecordTypeTraitItemViewModel)
        {
            dropInfo.Effects = DragDropEffects.Move;
            dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
        }
    }

    /// <summary>
    /// The casts depend on the same types that DragOver checks; the method is async void because
    /// IDropTarget.Drop returns void.
    /// </summary>
    async void IDropTarget.Drop(IDropInfo dropInfo)
    {
        var source = (RecordTypeTraitItemViewModel)dropInfo.Data;
        var target = (RecordTypeTraitItemViewModel)dropInfo.TargetItem;

        // The flag on the insert position picks which move call runs; a position with neither flag
        // moves nothing.
        if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.BeforeTargetItem))
        {
            await source.MoveBelow(target);
        }
        else if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem))
        {
            await source.MoveAbove(target);
        }
    }
}
