/*
 * A popup page for a pick list that keeps its collection view's selection in step with the
 * Selector of a PickListViewModel binding context. Selector is read again on binding-context
 * changes and on appearing, where the stored single or multiple selection is put back into the
 * view. Selection changes in the view go back to the selector's SelectedItems. Taps run the
 * selector's SelectItemCommand.
 */
using System.Windows.Input;
using Galsanex.Views.Controls;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PickListPage : PopupPage
    {
        /// <summary>
        /// Read-only bindable property: only this page can set it, through the key.
        /// </summary>
        private static readonly BindablePropertyKey SelectorPropertyKey = BindableProperty.CreateReadOnly(nameof(Selector), typeof(PickListSelector), typeof(PickListPage), null);
        public static readonly BindableProperty SelectorProperty = SelectorPropertyKey.BindableProperty;

        public PickListPage()
        {
            InitializeComponent();
            PickListCollectionView.SelectionChanged += OnPickListCollectionChanged;
        }

        public PickListSelector Selector
        {
            get => (PickListSelector)GetValue(SelectorProperty);
            private set => SetValue(SelectorPropertyKey, value);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Selector = (BindingContext as PickListViewModel)?.Selector;
            if (Selector == null)
                return;
            var selectedItem = Selector.SelectedItem;
            // Multiple mode restores the item list, copying a collection that is not an
            // IList<object> into a new list. Any other mode restores the single SelectedItem.
            if (Selector.SelectedItems is { } items && Selector.SelectionMode == SelectionMode.Multiple)
                if (items is IList<object> itemObjects)
                    PickListCollectionView.UpdateSelectedItems(itemObjects);
                else
                    PickListCollectionView.UpdateSelectedItems(new List<object>(items.OfType<object>()));
            else
                PickListCollectionView.SelectedItem = selectedItem;
            // Centres on SelectedItem without animation, whatever the selection mode.
            if (selectedItem != null)
                PickListCollectionView.ScrollTo(selectedItem, null, ScrollToPosition.Center, animate: false);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Selector = (BindingContext as PickListViewModel)?.Selector;
            // Only multiple-selection mode gets an OK command, which closes the popup.
            if (Selector != null && Selector.SelectionMode == SelectionMode.Multiple)
                Popup.OkCommand = new AsyncCommand(Close);
        }

        /// <summary>
        /// Without a PickListViewModel context this awaits a completed task, so nothing happens.
        /// </summary>
        private async Task Close() => await ((BindingContext as PickListViewModel)?.Message.Hide() ?? Task.CompletedTask).ConfigureAwait(false);

        private void OnPickListCollectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selector = (BindingContext as PickListViewModel)?.Selector;
            if (selector == null)
                return;
            // A lone aggregate item stands in for its CurrentSelection, which replaces it in both
            // the selector and the view.
            if (e.CurrentSelection.Count == 1 && e.CurrentSelection[0] is AggregatePickListItem aggregateItem)
            {
                selector.SelectedItems = aggregateItem.CurrentSelection;
                PickListCollectionView.SelectedItems = aggregateItem.CurrentSelection?.OfType<object>().ToList();
            }
            else
                selector.SelectedItems = e.CurrentSelection.ToList();
        }

        Task SelectItem(object item)
        {
            // In single mode the view is marked before the command runs. Multiple mode leaves the
            // view's selection to the SelectionChanged handler.
            if (PickListCollectionView.SelectionMode != SelectionMode.Multiple) PickListCollectionView.SelectedItem = item;
            return (BindingContext as PickListViewModel)?.Selector.SelectItemCommand.ExecuteAsync(item) ?? Task.CompletedTask;
        }

        async void WhenItemIsTapped(object sender, System.EventArgs e)
        {
            // The tapped item is the sender element's BindingContext. Other senders are ignored.
            if (!(sender is Element element)) return;
            await SelectItem(element.BindingContext).ConfigureAwait(false);
        }
    }
}
