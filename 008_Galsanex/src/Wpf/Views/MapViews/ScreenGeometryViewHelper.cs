/*
 * Handles clicks on map screen geometry views and builds their context menus. PerformClick tries,
 * in order, the record geometry's own click, the view model's ClickCommand, and left clicks on the
 * active polygon being edited. If none of these apply, it opens a context menu that is created
 * lazily and kept on the view. CreateContextMenu lays out info items, a tagged separator, then
 * action items, and subscribes to both collections so later changes update the menu in place.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DorneBex.Wpf.Views; using Galsanex.Wpf.Views.Icons;
using MapControl;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;

public static class ScreenGeometryViewHelper
{
    private const string ActionItemsSeparator = "action";

    public static async Task PerformClick(this IScreenGeometryView view, RoutedEventArgs e)
    {
        var self = view.Self;
        var mapView = view.MapView;
        // A right click fails the first two branches and the Left-button test of the third, so it
        // always ends in the context-menu branch.
        bool isRightClick = e is MouseButtonEventArgs { ChangedButton: MouseButton.Right };

        // If the record geometry's PerformClick returns false, evaluation continues to the
        // ClickCommand check. A selected active editable vertex is excluded from that check, so a
        // click on it falls through to the later branches.
        if (!isRightClick && self.DataContext is RecordScreenGeometry geometry
                && await geometry.PerformClick())
        {
            // The record geometry handled the click itself
        }
        else if (self.DataContext is ScreenGeometryViewModel { ClickCommand: not null } clickedGeometry
            && !isRightClick
            && clickedGeometry is not ActiveEditableVertexViewModel { IsSelected: true })
        {
            // Nothing follows this await in the method, so resuming off the UI thread touches no
            // UI state.
            await clickedGeometry.ClickCommand.ExecuteAsync().ConfigureAwait(false);
        }
        else if (self is MapPolygon && self.DataContext is ScreenGeometryViewModel
            && mapView.DataContext is IEditableMapViewModel viewModel && viewModel.ActiveMapFeature != null
            && viewModel.ActiveMapFeature.ActiveGeometry == self.DataContext
            && e is MouseButtonEventArgs { ChangedButton: MouseButton.Left })
        {
            // We handle left clicking on polygons on our own
        }
        else
        {
            // Built on the first click that nothing else handles, then reused. AddToRecycleBin
            // clears ContextMenu, so a recycled view builds a fresh menu for its new view model.
            if (self.ContextMenu == null && self.DataContext is ScreenGeometryViewModel geo)
            {
                self.ContextMenu = CreateContextMenu(geo);
            }
            if (self.ContextMenu == null)
            {
                // Nothing handled the click; the event stays unhandled.
                App.Logger.LogWarning(
                    "Nothing handled click on {self}",
                    self.GetType());
                return;
            }
            else if (self.ContextMenu.DataContext is ScreenGeometryViewModel vm && vm.OnShowMenu())
            {
                // A view model whose OnShowMenu returns true shows its own menu, so this one is
                // not opened and the event is not marked handled.
                return;
            }

            self.ContextMenu.IsOpen = true;
            // Marking the event handled stops it from routing further after the menu opens.
            e.Handled = true;
        }
    }

    internal static ContextMenu CreateContextMenu(ScreenGeometryViewModel geometry)
    {
        // PerformClick reads this DataContext back to call OnShowMenu.
        var result = new ContextMenu() { DataContext = geometry };

        // Collection changed, add/remove info items
        if (geometry.InfoItems is INotifyCollectionChanged infoItemsCollection)
        {
            // The handler captures the menu, so the menu lives as long as the collection keeps
            // this subscription.
            infoItemsCollection.CollectionChanged += (_, args) => HandleInfoItemsChange(result, args);
        }

        // Info items go at the top, so their menu positions match their collection indices while
        // no inserts have shifted them.
        foreach (var item in geometry.InfoItems)
        {
            CreateInfoItemContextMenu(item, result);
        }

        // Add Separator, hidden while there are no Info items
        if (geometry.InfoItems.Any())
        {
            // The separator is always added so action refreshes can find where the action block
            // starts; it stays collapsed until info items exist.
            result.Items.Add(new Separator() { Tag = ActionItemsSeparator });
        }
        else
        {
            // The separator is collapsed rather than omitted, so its tag still marks where the
            // action block begins.
            result.Items.Add(new Separator() { Tag = ActionItemsSeparator, Visibility = Visibility.Collapsed });
        }

        // Collection changed, add/remove menu items
        if (geometry.Actions is INotifyCollectionChanged actionItemsCollection)
        {
            actionItemsCollection.CollectionChanged += (_, args) =>
            {
                // Completely replace actions
                var sep = result.Items.OfType<Separator>().FirstOrDefault(s => s.Tag as string == ActionItemsSeparator);
                // Everything after the separator is treated as actions. Example: with [info0,
                // info1, sep, actA, actB], sep is at index 2, the loop removes items while the
                // count exceeds 3, and all actions are added again. Without a separator, the index
                // is -1 and the whole menu is cleared.
                var insertIdx = sep == null ? -1 : result.Items.IndexOf(sep);
                while (result.Items.Count > insertIdx + 1)
                {
                    result.Items.RemoveAt(insertIdx + 1);
                }

                foreach (var item in geometry.Actions)
                {
                    AddMenuItem(item, result);
                }
            };
        }

        foreach (var item in geometry.Actions)
        {
            AddMenuItem(item, result);
        }
        return result;
    }

    /// <summary>
    ///     Create a contextMenu item for an InfoItem.
    ///     <see cref="ScreenGeometryViewModel.InfoItems" />
    /// </summary>
    /// <param name="infoItem"></param>
    /// <param name="contextMenu"></param>
    /// <param name="index">If specified the location to insert the new item</param>
    private static void CreateInfoItemContextMenu(InfoItem infoItem, ItemsControl contextMenu, int? index = null)
    {
        // With no index given, the item is appended at the end of the menu.
        index ??= contextMenu.Items.Count;
        if (infoItem.Separator)
        {
            // A separator info item becomes a bare separator with no bindings, so it ignores
            // IsVisible.
            contextMenu.Items.Insert(index.Value, new Separator());
            return;
        }

        var textBlock = new TextBlock();
        textBlock.DataContext = infoItem;
        textBlock.SetBinding(TextBlock.FontSizeProperty, nameof(infoItem.FontSize));
        // Boldness is read once, while FontSize and Text are bound and follow later changes.
        textBlock.FontWeight = infoItem.IsBold ? FontWeights.Bold : FontWeights.Normal;
        textBlock.SetBinding(TextBlock.TextProperty, new Binding("Text"));

        if (!string.IsNullOrEmpty(infoItem.Color))
        {
            // The color is converted only once, so later changes to Color are not reflected.
            object? converted = ColorConverter.ConvertFromString(infoItem.Color);
            if (converted is not null)
            {
                textBlock.Foreground = new SolidColorBrush((Color)converted);
            }
        }

        // Disabled by default, so plain info rows cannot be clicked.
        var listViewItem = new System.Windows.Controls.MenuItem()
        {
            Header = textBlock,
            IsEnabled = false
        };
        contextMenu.Items.Insert(index.Value, listViewItem);
        listViewItem.DataContext = infoItem;
        if (infoItem.Actions != null)
        {
            // It is enabled only when Actions exist, so the bound actions can open as a submenu.
            listViewItem.IsEnabled = true;
            listViewItem.SetBinding(
                ItemsControl.ItemsSourceProperty,
                new Binding(nameof(infoItem.Actions))
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
        }
        // IsVisible false collapses the row through the converter.
        listViewItem.SetBinding(
            UIElement.VisibilityProperty,
            new Binding("IsVisible")
            {
                Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
            });
    }

    private static void HandleInfoItemsChange(ItemsControl contextMenu, NotifyCollectionChangedEventArgs args)
    {
        if (args.NewItems != null)
        {
            foreach (var item in args.NewItems.OfType<InfoItem>())
            {
                // The collection's insert index is used directly as the menu position, which
                // assumes info items still fill the first menu slots.
                var index = args.NewStartingIndex;
                CreateInfoItemContextMenu(item, contextMenu, index);
            }
            // Once any info item arrives, the collapsed action separator is shown.
            foreach (var sep in contextMenu.Items.OfType<Separator>().Where(s => s.Tag as string == ActionItemsSeparator))
            {
                sep.Visibility = Visibility.Visible;
            }
        }
        //Removing menu items is not currently supported
    }

    /// <summary>
    ///     Add a new MenuItem to the given contextMenu based on the supplied view model
    /// </summary>
    /// <param name="item"></param>
    /// <param name="contextMenu"></param>
    public static void AddMenuItem(ViewModel.IMenuItem item, ItemsControl contextMenu)
    {
        var listViewItem = CreateMenuItem(item);
        contextMenu.Items.Add(listViewItem);
    }

    public static System.Windows.Controls.MenuItem CreateMenuItem(ViewModel.IMenuItem item)
    {
        TextBlock tb = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 18,
            Margin = new(5)
        };
        // The binding resolves against the MenuItem's DataContext, which is inherited by its
        // header.
        tb.SetBinding(TextBlock.TextProperty, new Binding(nameof(ViewModel.IMenuItem.Text)));
        var result = new System.Windows.Controls.MenuItem()
        {
            Header = tb,
            DataContext = item
        };
        // The Icon value is converted into a control by the converter before it is shown.
        result.SetBinding(
            System.Windows.Controls.MenuItem.IconProperty,
            new Binding(nameof(ViewModel.IMenuItem.Icon))
            {
                Converter = new AppIconControlConverter()
            });
        // Choosing the item runs the view model's SelectCommand through the menu item's command
        // binding.
        result.SetBinding(System.Windows.Controls.MenuItem.CommandProperty, nameof(ViewModel.IMenuItem.SelectCommand));
        return result;
    }
}
