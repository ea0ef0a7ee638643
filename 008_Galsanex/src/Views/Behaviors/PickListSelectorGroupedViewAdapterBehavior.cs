/*
 * Turns the attached PickListSelector into a grouped view whose ItemsSource follows this
 * behavior's GroupedItemsSource, built from the raw ItemsSource right after ConfigureGrouping runs
 * on attach.
 */
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    ///     A grouped view adapter behavior for PickListSelector.
    /// </summary>
    public class PickListSelectorGroupedViewAdapterBehavior : GroupedViewAdapterBehavior
    {
        /// <inheritdoc />
        protected override void ConfigureGrouping()
        {
            // Any other element type is left ungrouped and unbound.
            if (!(AssociatedObject is PickListSelector element))
            {
                return;
            }

            element.IsGrouped = true;
            // The binding source is the behavior, so the selector picks up each new grouped
            // collection.
            element.SetBinding(PickListSelector.ItemsSourceProperty,
                new Binding("GroupedItemsSource", source: this));
        }
    }
}
