/*
 * Binds to the TemplateDesignerViewModel in the binding context, slides the add button up 60 units
 * while items are selected and back otherwise, and handles taps on record type items. Tapping an
 * already selected item runs its edit command; tapping another item selects it and scrolls it into
 * view when needed.
 */
using System;
using AsyncAwaitBestPractices;
using Galsanex.ViewModel;
using Galsanex.Views.Behaviors;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemplateDesignerRecordTypesTab : ContentView {
        public TemplateDesignerRecordTypesTab() {
            InitializeComponent();
        }

        public TemplateDesignerViewModel ViewModel { get; private set; }

        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();
            // Unhooks the previous view model first, so it doesn't keep moving this button after
            // the context changes.
            if (ViewModel is not null) {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
            ViewModel = BindingContext as TemplateDesignerViewModel;
            if (ViewModel is not null) {
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private async void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(ViewModel.HasSelectedItems) && AddButton is not null) {
                if (ViewModel.HasSelectedItems) {
                    await MainThread.InvokeOnMainThreadAsync(() =>  AddButton.TranslateTo(0, -60, 250)).ConfigureAwait(false);
                }
                else {
                    await MainThread.InvokeOnMainThreadAsync(() => AddButton.TranslateTo(0, 0, 250)).ConfigureAwait(false);
                }
            }
        }

        async void OnFormItemTapped(object sender, EventArgs e) {
            var view = sender as View;
            if (view.BindingContext is RecordTypeTreeItemViewModel item) {
                if (item.IsSelected) {
                    // Not awaited, so the tap handler returns at once.
                    item.EditCommand.ExecuteAsync(null).SafeFireAndForget();
                }
                else {
                    ViewModel.Selected = item;
                    var itemPosition = ScrollView.GetScrollPositionForElement(view, ScrollToPosition.Start);
                    // Scrolls only when the item's top lies above the current offset or below
                    // 1/1.6 of the height. Example: ScrollY 100, Height 800 gives a band of 100 to
                    // 600, so an item at 700 gets centred, plus 20.
                    if (itemPosition.Y < ScrollView.ScrollY || itemPosition.Y > ScrollView.ScrollY + (ScrollView.Height / 1.6)) {
                        itemPosition = ScrollView.GetScrollPositionForElement(view, ScrollToPosition.Center);
                        await ScrollView.ScrollToAsync(itemPosition.X, itemPosition.Y + 20, true).ConfigureAwait(true);
                    }
                }
            }
        }
    }
}
