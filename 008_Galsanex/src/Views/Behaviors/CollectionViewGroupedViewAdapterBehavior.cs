/*
 * Turns the attached CollectionView into a grouped list whose ItemsSource follows this behavior's
 * GroupedItemsSource, which the base behavior builds right after calling ConfigureGrouping.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    ///     A grouped view adapter behavior for collection views.
    /// </summary>
    public class CollectionViewGroupedViewAdapterBehavior : GroupedViewAdapterBehavior
    {
        /// <inheritdoc />
        protected override void ConfigureGrouping()
        {
            // Any other element type is left ungrouped and unbound.
            if (!(AssociatedObject is CollectionView element))
            {
                return;
            }

            element.IsGrouped = true;
            element.SetBinding(ItemsView.ItemsSourceProperty,
                new Binding("GroupedItemsSource", source: this));
        }
    }
}
