/*
 * Drives the icon picker. OnAppeared takes the icons from the message, moves the original choice
 * to the front, builds the category list and picks a category. FilteredSelectableIcons combines
 * the selected category with the search text, and a change to either raises its change
 * notification. Selecting any icon closes the picker at once through SelectOk, while Cancel first
 * restores the original selection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Disposables;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
    public class IconPickerViewModel : ScreenViewModel<IconPickerMessage>
    {
        private AsyncRelayCommand? _cancelCommand;
        private AsyncRelayCommand? _selectOkCommand;

        private ObservableCollection<IconCategoryItem>? _allCategories;
        private IList<MenuItem>? _selectableIcons;
        private IconCategoryItem? _selectedCategoryItem;
        private string? _searchBoxText;

        /// <summary>
        /// Each command is created on first read and then reused, so every binding sees the same
        /// instance.
        /// </summary>
        public AsyncRelayCommand CancelCommand => _cancelCommand
            ??= new AsyncRelayCommand(Cancel);

        public AsyncRelayCommand SelectOkCommand => _selectOkCommand
            ??= new AsyncRelayCommand(SelectOk, CanSelectOk);

        public ObservableCollection<IconCategoryItem>? AllCategories
        {
            get => _allCategories;
            private set => SetProperty(ref _allCategories, value);
        }

        public IList<MenuItem>? SelectableIcons
        {
            get => _selectableIcons;
            private set
            {
                if (SetProperty(ref _selectableIcons, value))
                {
                    OnPropertyChanged(nameof(FilteredSelectableIcons));
                }
            }
        }

        public IconCategory SelectedCategory => SelectedCategoryItem?.Category ?? IconCategory.All;

        public IconCategoryItem? SelectedCategoryItem
        {
            get => _selectedCategoryItem;
            set
            {
                if (SetProperty(ref _selectedCategoryItem, value))
                {
                    OnPropertyChanged(nameof(FilteredSelectableIcons));
                    OnPropertyChanged(nameof(SelectedCategory));
                }
            }
        }

        public string? SearchBoxText
        {
            get => _searchBoxText;
            set
            {
                // Text entered before OnAppeared has supplied the icons is dropped, not stored.
                if (SelectableIcons is null)
                {
                    return;
                }

                if (SetProperty(ref _searchBoxText, value))
                {
                    OnPropertyChanged(nameof(FilteredSelectableIcons));
                }
            }
        }

        public IEnumerable<MenuItem> FilteredSelectableIcons
        {
            get
            {
                var all = SelectableIcons;
                if (all is null || all.Count == 0)
                {
                    return Array.Empty<MenuItem>();
                }

                var selectedCategory = SelectedCategory;
                var search = SearchBoxText;

                // The filter runs lazily on each enumeration, using the category and search
                // captured when the property was read. For example, category Irrigation with
                // search "gate" keeps only items in that category whose text or icon name contains
                // "gate" in any letter case.
                return all.Where(i => IsMatchForCategory(i, selectedCategory)
                                   && IsMatchForSearch(i, search));
            }
        }

        private bool CanSelectOk()
        {
            var items = SelectableIcons;
            // OK is available only when at least one icon reports IsSelected.
            return items is not null && items.Any(i => i.IsSelected);
        }

        private async Task Cancel()
        {
            foreach (var item in SelectableIcons!)
            {
                // Reference equality re-selects exactly the original instance and clears
                // IsSelected on every other item before the picker is hidden.
                item.IsSelected = ReferenceEquals(Message?.OriginalSelectedIcon, item);
            }

            await Message!.TryHide().ConfigureAwait(false);
        }

        private Task SelectOk() => Message!.TryHide();

        public override async Task OnAppeared(IconPickerMessage message)
        {
            await base.OnAppeared(message);

            IList<MenuItem> icons = message.SelectableIcons ?? new List<MenuItem>();
            if (message.OriginalSelectedIcon is not null)
            {
                // Only an original found past the front is moved: index 0 is already first, and -1
                // means it is absent. For example, [A, B, C] with original C gives index 2 and
                // becomes [C, A, B]; the message's own list is reordered in place.
                var index = icons.IndexOf(message.OriginalSelectedIcon);
                if (index > 0)
                {
                    icons.Remove(message.OriginalSelectedIcon);
                    icons.Insert(0, message.OriginalSelectedIcon);
                }
            }

            SelectableIcons = icons;
            foreach (var item in SelectableIcons)
            {
                item.PropertyChanged += OnSelectableIconPropertyChanged;
                // Each subscription is paired with an unsubscribe registered through DisposeWith
                // on this view model, so the handlers are detached when it is disposed.
                Disposable.Create(() => item.PropertyChanged -= OnSelectableIconPropertyChanged)
                    .DisposeWith(this);
            }

            AllCategories = new ObservableCollection<IconCategoryItem>(
                IconCategoryExtensions.GetAllWithDisplay()
                    .Select(t => new IconCategoryItem(t.Category, t.Display)));

            // SelectedCategory still reflects the previous item here, or All if there is none, so
            // a reshow keeps the chosen category. The rebuilt list is matched by category value
            // rather than by reference, and falls back to the first entry.
            SelectedCategoryItem = AllCategories.FirstOrDefault(c => c.Category == SelectedCategory)
                ?? AllCategories.FirstOrDefault();
        }

        private void OnSelectableIconPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MenuItem.IsSelected))
            {
                var item = (MenuItem)sender!;
                if (item.IsSelected)
                {
                    // Any icon that becomes selected immediately confirms and hides the picker;
                    // deselection is ignored.
                    SelectOk();
                }
            }
        }

        internal static bool IsMatchForCategory(MenuItem item, IconCategory selectedCategory)
        {
            if (selectedCategory == IconCategory.All)
                return true;

            // Under a specific category, plain MenuItems and items without categories never match.
            if (item is SelectableIconMenuItem selectable
                && selectable.HasCategories
                && selectable.Categories.Contains(selectedCategory))
            {
                return true;
            }

            return false;
        }

        internal static bool IsMatchForSearch(MenuItem item, string? search)
        {
            if (string.IsNullOrWhiteSpace(search))
                return true;

            if (!string.IsNullOrWhiteSpace(item.Text)
                && item.Text.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (item is SelectableIconMenuItem selectable)
            {
                // An item whose Text does not match can still match on the string form of its Icon
                // value.
                return selectable.Icon.ToString().Contains(search, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }
    }
}
