/*
 * Shows workspace search results in a list and keeps the list's selection in step with a selection
 * view model. When the binding context changes, the view moves its event subscriptions to the new
 * WorkspaceSearchViewModel. It then answers that model's requests to scroll to the top or to an
 * item, and follows changes to its selected items. A tap either toggles a record's selection in
 * multi-select or runs the record's command. List selection changes write IsSelected back to the
 * records, and a remembered last-deselected record keeps a cleared selection from bouncing back or
 * opening that record.
 */
using System.Windows.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkspaceListView : ContentView
    {
        /// <summary>
        /// The binding is two-way, and the change callback rebuilds the list header whenever the
        /// value changes.
        /// </summary>
        public static readonly BindableProperty TopPaddingProperty = BindableProperty
            .Create(nameof(TopPadding), 
                typeof(double), 
                typeof(WorkspaceListView), 
                default(double),
                BindingMode.TwoWay,
                propertyChanged: OnTopPaddingPropertyChanged);

        /// <summary>
        /// Set only when the list's selection becomes empty. The selection-change handler and the
        /// tap handler each consume it once and then reset it to null.
        /// </summary>
        private RecordViewModel _lastDeselected;
        /// <summary>
        /// True while a record's command runs, so taps during that time are ignored. It is reset in
        /// the finally block.
        /// </summary>
        private bool _selectingItem;

        public double TopPadding
        {
            get => (double)GetValue(TopPaddingProperty);
            set => SetValue(TopPaddingProperty, value);
        }

        public WorkspaceListView()
        {
            InitializeComponent();
        }

        public WorkspaceSearchViewModel ViewModel { get; private set; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Detaching from the previous model first stops a replaced model from calling into
            // this view and prevents handlers from being attached twice.
            if (ViewModel != null)
            {
                ViewModel.SearchViewModel.SelectionViewModel.PropertyChanged -= OnSelectionViewModelPropertyChanged;
                ViewModel.ScrollToTopRequested -= OnScrollToTopRequested;
                ViewModel.ScrollToItemRequested -= OnScrollToItemRequested;
            }

            // A binding context that is not a WorkspaceSearchViewModel leaves ViewModel null and
            // the view unsubscribed.
            ViewModel = BindingContext as WorkspaceSearchViewModel;

            if (ViewModel != null)
            {
                ViewModel.SearchViewModel.SelectionViewModel.PropertyChanged += OnSelectionViewModelPropertyChanged;
                ViewModel.ScrollToTopRequested += OnScrollToTopRequested;
                ViewModel.ScrollToItemRequested += OnScrollToItemRequested;
            }
        }

        private async void OnScrollToItemRequested(object sender, ScrollToItemEventArgs e)
        {
            if (ViewModel == null || !(e.Item is RecordListItemViewModel viewModel))
            {
                return;
            }

            try
            {
                // Waits off the UI thread, for at most three seconds, until the item is in
                // ScrollItems. If ViewModel becomes null, the predicate returns true and the null
                // check below stops the method.
                var continueScroll = await Task.Run(() => AsyncSpinWait.SpinUntil(() => ViewModel?.ScrollItems.Contains(viewModel) ?? true, TimeSpan.FromSeconds(3)))
                    .ConfigureAwait(false);

                if (!continueScroll || ViewModel == null)
                {
                    return;
                }

                // After ConfigureAwait(false) the code may be on a pool thread, so ScrollTo is
                // posted back to the main thread.
                Dispatcher.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        ListView.ScrollTo(e.Item, position: ScrollToPosition.MakeVisible, animate: true);
                    }
                    catch (Exception ex)
                    {
                        ViewModel?.Logger?.Error("Failed to scroll item into view", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                ViewModel?.Logger?.Error("Failed to scroll item into view", ex);
            }
        }

        private void OnScrollToTopRequested(object sender, EventArgs e)
        {
            // The handler stays synchronous: the scroll runs on the main thread and its task is
            // not awaited.
            MainThread.InvokeOnMainThreadAsync(ScrollToTop).SafeFireAndForget();
        }

        private void OnSelectionViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedItems")
            {
                var selectedItemCount = ViewModel.SearchViewModel.SelectionViewModel.SelectedItems.Count;

                // For example, if emptying the selection cleared record A and A then returns as
                // the only selected item, A is deselected again and the list is left untouched.
                if (selectedItemCount == 1 && _lastDeselected == ViewModel.SearchViewModel.SelectionViewModel.SelectedItems.First())
                {
                    _lastDeselected.IsSelected = false;
                    _lastDeselected = null;

                    return;
                }

                // With a non-empty selection, every scroll item whose Result is selected is
                // gathered. A count of zero gives an empty list, which clears the list's
                // selection.
                var selectedItemsToUpdate = selectedItemCount > 0
                    ? ViewModel.ScrollItems
                        .Where(i => i.Result.IsSelected)
                        .Cast<object>()
                        .ToList()
                    : new List<object>();

                Dispatcher.BeginInvokeOnMainThread(() =>
                {
                    ListView.UpdateSelectedItems(selectedItemsToUpdate);
                });
            }

            if (e.PropertyName == "HasSelectedItems")
            {
                Dispatcher.BeginInvokeOnMainThread(() =>
                {
                    // Multiple selection stays on only while something is selected. Otherwise taps
                    // go through OnListItemTapped as plain opens.
                    ListView.SelectionMode = ViewModel.SearchViewModel.SelectionViewModel.HasSelectedItems
                        ? SelectionMode.Multiple
                        : SelectionMode.None;
                });
            }
        }

        private async void OnListItemTapped(object sender, EventArgs e)
        {
            if (_selectingItem)
            {
                return;
            }

            if (!(sender is BindableObject element))
            {
                return;
            }

            if (!(element.BindingContext is RecordListItemViewModel viewModel))
            {
                return;
            }

            if (viewModel.Result == null)
            {
                return;
            }

            // In selection mode a tap toggles IsSelected on selectable records and never runs the
            // command.
            if (ListView.SelectionMode == SelectionMode.Multiple || ViewModel.SearchViewModel.SelectionViewModel.HasSelectedItems)
            {
                if (viewModel.Result.CanBeSelected)
                {
                    viewModel.Result.IsSelected = !viewModel.Result.IsSelected;
                }

                return;
            }

            // A tap on the record that an emptied selection just cleared is swallowed once, so
            // clearing the selection does not also open that record.
            if (_lastDeselected == viewModel.Result)
            {
                _lastDeselected = null;
                return;
            }

            _selectingItem = true;

            try
            {
                // Because of ConfigureAwait(false), the finally block may run off the UI thread.
                await viewModel.Result.Command
                    .ExecuteAsync()
                    .ConfigureAwait(false);
            }
            finally
            {
                _selectingItem = false;
            }
        }

        private void OnListViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty current selection clears every selected record. If several were selected,
            // the last one cleared in enumeration order becomes _lastDeselected.
            if ((e.CurrentSelection as IReadOnlyCollection<object>)?.Count == 0)
            {
                var selectedItems = ViewModel.SearchViewModel.SelectionViewModel.SelectedItems;

                if (selectedItems == null)
                {
                    return;
                }

                foreach (var record in selectedItems)
                {
                    if (record.IsSelected)
                    {
                        record.IsSelected = false;
                        _lastDeselected = record;
                    }
                }
            }
            else if (e.CurrentSelection != null)
            {
                // Otherwise the previous and current selections are compared. RecordFeedViewModel
                // items that dropped out are deselected, and those still present are marked
                // selected. Items of other types are ignored.
                var deselectedItems = e.PreviousSelection
                    .OfType<RecordFeedViewModel>()
                    .Where(i => !e.CurrentSelection.Contains(i));

                foreach (var deselectedItem in deselectedItems)
                {
                    deselectedItem.Record.IsSelected = false;
                }

                var selectedItems = e.CurrentSelection
                    .OfType<RecordFeedViewModel>();

                foreach (var selectedItem in selectedItems)
                {
                    selectedItem.Record.IsSelected = true;
                }
            }
        }

        private void ScrollToTop()
        {
            // Scrolls to index 0, the first item.
            ListView.ScrollTo(0, position: ScrollToPosition.MakeVisible, animate: true);
        }

        private static void OnTopPaddingPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var view = (WorkspaceListView) bindable;

            // Only a positive double creates a header; for example, 56 gives a transparent BoxView
            // 56 units tall. Zero, negative or non-double values remove the header.
            if (newvalue is double value && value > 0)
            {
                view.ListView.Header = new BoxView
                {
                    HeightRequest = value,
                    BackgroundColor = Color.Transparent
                };
            }
            else
            {
                view.ListView.Header = null;
            }
        }
    }
}
