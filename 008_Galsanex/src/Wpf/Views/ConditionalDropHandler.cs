/*
 * Allows a drag-and-drop only when the dragged item is a selected CascadingSelectionItem and any
 * item-type target is also selected. DragOver and Drop both use IsDropAllowed, so the preview and
 * the real drop always agree, and the library's default handler does the move itself.
 */
using System.Windows;
using AsyncAwaitBestPractices;
using GongSolutions.Wpf.DragDrop;
using Galsanex.ViewModel.Filtering;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views;

public class ConditionalDropHandler : IDropTarget
{
    public void DragOver(IDropInfo dropInfo)
    {
        if (IsDropAllowed(dropInfo))
        {
            dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
            dropInfo.Effects = DragDropEffects.Copy;
        }
        else
        {
            dropInfo.Effects = DragDropEffects.None;
        }
    }

    public void Drop(IDropInfo dropInfo)
    {
        if (!IsDropAllowed(dropInfo))
        {
            return;
        }

        var dropHandler = new DefaultDropHandler();
        dropHandler.Drop(dropInfo);

        if (dropInfo.Data is CascadingSelectionItem { Parent: OfflineLayerCategoryOption layerCategoryOption })
        {
            // The call is not awaited, so Drop returns at once, and SafeFireAndForget keeps a
            // failed reorder from going unobserved.
            layerCategoryOption.UpdateLayerSortOrder().SafeFireAndForget();
        }
    }

    private bool IsDropAllowed(IDropInfo dropInfo)
    {
        if (dropInfo.Data is not CascadingSelectionItem { IsSelected: true })
        {
            return false;
        }

        // A target that is not a CascadingSelectionItem, including a null one, passes. A target
        // whose IsSelected is false or null blocks the drop.
        if (dropInfo.TargetItem is CascadingSelectionItem { IsSelected: not true })
        {
            return false;
        }

        return true;
    }
}
