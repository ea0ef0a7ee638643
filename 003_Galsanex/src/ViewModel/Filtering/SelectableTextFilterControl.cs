/*
 * A filter view model for a text trait whose values are picked from a list of menu items instead
 * of typed in. The constructor builds the list from metadata selectable values and re-applies an
 * existing filter. When the trait is a select list, Load replaces that list with up to 250 stored
 * options and turns on free-text search if the cap is reached. Typing into FreeText starts a
 * background search that cancels the one before it and merges its hits with the already selected
 * items on the UI thread. GetTraitFilter turns the selected keys into the filter value, a joined
 * label and extra values.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.ViewModel.Filtering
{
    public class SelectableTextFilterControl : TraitFilterControlViewModel
    {
        /// <summary>
        /// Starts false; Load sets it once the option count reaches the 250 cap.
        /// </summary>
        private bool _allowFreeText = false;
        private string? _freeText;
        private bool _isColored;
        /// <summary>
        /// Null when no metadata values exist and neither Load nor a search has filled it yet.
        /// </summary>
        private ObservableCollection<MenuItem<string>>? _selectableValues;

        /// <summary>
        /// Turned on by the constructor only for short lists; Load and searches do not change it.
        /// </summary>
        private bool _showPickList;
        private RelayCommand<MenuItem<string>>? _toggleSelectItemCommand;

        // Cancels a running search when a new one starts
        private CancellationTokenSource? _cancellationTokenSource;

        // Lock object for thread safety when managing cancellation token
        private readonly object _lock = new();

        // Flag to control whether search text should be reset
        private bool _ignoreSearchTextReset;

        // Source of the select list options
        private readonly ITemplateStorage _templateStorage;

        public SelectableTextFilterControl(
            IProjectStorage storage,
            RecordTypeTrait recordTypeTrait,
            TraitFilter existingFilter,
            ITemplateStorage? templateStorage = null) : base(storage, recordTypeTrait, existingFilter)
        {
            // Without a separate template source, the project storage is used, which therefore
            // also serves as an ITemplateStorage.
            _templateStorage = templateStorage ?? storage;

            // Equal is the default comparison, since a picked value is a key from the list.
            SelectComparison(Comparison.Equal);

            // Retrieve selectable values from record type trait or trait
            var selectableValues = recordTypeTrait.MetaData?.SelectableValues ??
                                   Trait.MetaData?.SelectableValues;
            // Record-type-level values win over trait-level ones when both exist.
            if (selectableValues != null)
            {
                SelectableValues = new ObservableCollection<MenuItem<string>>(
                    selectableValues.Select(v =>
                    {
                        // Each metadata value is both key and display text, and SelectItem is
                        // handed to the item as its action.
                        var item = new MenuItem<string>(SelectItem, v, v);
                        item.PropertyChanged += OnSelectableValuePropertyChanged;
                        return item;
                    }));

                // Only applied when a list exists, because SelectValue dereferences
                // SelectableValues without a null check.
                LoadExistingFilter(existingFilter);
            }
            else
            {
                // The colour flag is read only when no metadata values are present; that is the
                // case where Load can supply coloured options.
                IsColored = recordTypeTrait.Trait.MetaData?.SelectListOptions?.SupportsColor ?? false;
            }

            // A null list makes this lifted comparison false, so the pick list stays hidden; 6
            // values show it, 7 do not.
            if (SelectableValues?.Count < 7)
            {
                ShowPickList = true;
            }
        }

        /// <summary>
        /// Marks the filter's own value and then each nested filter's value as selected; a value
        /// missing from the list is only logged.
        /// </summary>
        private void LoadExistingFilter(TraitFilter existingFilter)
        {
            // The empty property pattern is a non-null check on Value.
            if (existingFilter?.Value is {} _)
            {
                SelectValue(existingFilter.GetValue<string>());
                if (existingFilter.NestedFilters != null)
                {
                    foreach (var nestFilter in existingFilter.NestedFilters)
                    {
                        SelectValue(nestFilter.GetValue<string>());
                    }
                }
            }
        }

        public override async Task Load()
        {
            await base.Load();

            // Only select-list traits are reloaded; other traits keep the list built in the
            // constructor.
            if (Trait.ValueType == (int)TraitValueTypes.StringValueTypes.SelectList)
            {
                // Asynchronously populate the filter choices
                var items = await SelectListOptions.GetListOptions(_templateStorage, Trait, 250);
                // The new list replaces any earlier one with fresh, unselected items, so the
                // existing filter is applied again below.
                SelectableValues = new ObservableCollection<MenuItem<string>>(
                    items.Select(i =>
                    {
                        var item = new MenuItem<string>(SelectItem, i.Id, i.Text) { Color = i.Color };
                        item.PropertyChanged += OnSelectableValuePropertyChanged;
                        return item;
                    })
                );
                // Exactly 250 results also counts, as the list may be cut off at the cap and
                // further values are reached by typing.
                if (items.Count >= 250)
                {
                    Logger.LogWarning("Too many selectable values to display as a filter selection list");
                    AllowFreeText = true;
                }

                if (ExistingFilter != null)
                {
                    LoadExistingFilter(ExistingFilter);
                }
            }
        }

        public bool IsColored
        {
            get => _isColored;
            set => SetProperty(ref _isColored, value);
        }

        public ObservableCollection<MenuItem<string>>? SelectableValues
        {
            get => _selectableValues;
            private set => SetProperty(ref _selectableValues, value);
        }

        public string? FreeText
        {
            get => _freeText;
            set
            {
                // Writes that arrive while UpdateSelectableValues is swapping in results are
                // dropped, so that update cannot start another search.
                if (_ignoreSearchTextReset) return;
                // A search starts only when the text actually changed.
                if (SetProperty(ref _freeText, value))
                {
                    // Fire-and-forget search operation: good enough to not weight the main UI thread
                    SearchForSelectListItems(value).SafeFireAndForget(Logger);
                }
            }
        }

        /// <summary>
        /// Each call cancels the previous search's token and creates its own, so only the newest
        /// search can apply its results.
        /// </summary>
        private async Task SearchForSelectListItems(string? searchText)
        {
            // Signal any ongoing search to stop before starting a new one
            lock (_lock)
            {
                // Initiate a new cancellation token source for managing search operation cancellation
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            var token = _cancellationTokenSource.Token;
            // Execute search operation on a background thread to avoid blocking the UI thread
            await Task.Run(async () =>
            {
                try
                {
                    // Await the individual search and update methods
                    await SearchAndUpdateSelectableItemsList(searchText, token);
                }
                catch (OperationCanceledException)
                {
                    // Ignore cancellation exceptions
                }
            }, token);
        }

        /// <summary>
        /// Cancellation is checked before the search, after it, and again inside the UI update, so
        /// a superseded search stops at the first check it reaches.
        /// </summary>
        private async Task SearchAndUpdateSelectableItemsList(string? searchText,
            CancellationToken cancellationToken)
        {
            // Conditional check before searching to follow cancellation
            if (cancellationToken.IsCancellationRequested) return;

            // The template storage is used directly if it is an IDataStorage; otherwise it is
            // asked for one, and without one no search runs.
            var storage = _templateStorage as IDataStorage ?? _templateStorage.GetDataStorage();
            if (storage is null) return;

            var items = await SelectListOptions.FindListItems(
                storage,
                searchText, Trait, 250);

            // Check if cancellation has been requested after search results retrieval
            if (cancellationToken.IsCancellationRequested) return;

            // Update displayed selectable values
            // NOTE: await is necessary for cancellation logic
            await UpdateSelectableValues(items, cancellationToken);

            // If cancellation was requested, reset FreeText
            if (cancellationToken.IsCancellationRequested)
            {
                // This only raises a notification; _freeText is unchanged, so bindings read the
                // current text again.
                OnPropertyChanged(nameof(FreeText));
            }
        }

        private async Task UpdateSelectableValues(
            IReadOnlyList<SelectListItem> items,
            CancellationToken cancellationToken)
        {
            // Selected items are keyed so that search hits with the same key are skipped and the
            // selected instances, with their state, are kept.
            var selected = SelectedItems.ToDictionary(i => i.Key);
            var values = new List<MenuItem<string>>(items.Select(i =>
                {
                    if (selected.ContainsKey(i.Id)) return null;
                    var item = new MenuItem<string>(SelectItem, i.Id, i.Text) { Color = i.Color };
                    item.PropertyChanged += OnSelectableValuePropertyChanged;
                    return item;
                })
                .Where(t => t != null));

            // Ensure UI updates are performed on the main UI thread
            await Storage.App.InvokeOnUIAsync(() =>
            {
                // Checking the token under the same lock that SearchForSelectListItems uses to
                // swap tokens keeps a superseded search from overwriting newer results.
                lock (_lock)
                {
                    // Conditional check before starting to update selectable values
                    if (cancellationToken.IsCancellationRequested) return;

                    // Initial setup flag
                    _ignoreSearchTextReset = true;

                    // Combine previously selected items with new items
                    var combined = selected.Count > 0
                        ? selected.Values.Concat(values).ToList()
                        : values;

                    if (SelectableValues == null)
                    {
                        SelectableValues = new ObservableCollection<MenuItem<string>>(combined);
                    }
                    else
                    {
                        // The existing collection object is kept and given the combined list
                        // through EditDiff instead of a new collection being assigned.
                        SelectableValues.EditDiff(combined);
                    }

                    _ignoreSearchTextReset = false;
                }
            });
        }

        // Set to true when the values are too many to list, so they are searched by free text
        public bool AllowFreeText
        {
            get => _allowFreeText;
            set => SetProperty(ref _allowFreeText, value);
        }

        /// <summary>
        /// Evaluated again on each access; null while there is no list.
        /// </summary>
        public IEnumerable<MenuItem<string>>? SelectedItems =>
            SelectableValues?.Where(i => i.IsSelected);

        public bool ShowPickList
        {
            get => _showPickList;
            set => SetProperty(ref _showPickList, value);
        }

        public string SelectedValuesText
        {
            get
            {
                // A null count fails the > 0 test and falls through to the no-values text; 1 shows
                // that item's text, 3 formats the count 3.
                var count = SelectedItems?.Count();
                if (count > 0)
                {
                    return count == 1
                        ? SelectedItems.First().Text
                        : string.Format(StringResources.Filter_ValuesSelectedFormat, count);
                }
                else
                {
                    return StringResources.Filter_NoValuesSelected;
                }
            }
        }

        /// <summary>
        /// E.g. selected a/"Alpha" and b/"Beta" give value a, label "Alpha, Beta" and extra [b];
        /// none selected gives a null value, an empty label and no extras.
        /// </summary>
        public override TraitFilter GetTraitFilter()
        {
            // The first chosen key is the value; each further key matches as an alternative.
            List<MenuItem<string>> selected = SelectedItems?.ToList() ?? new List<MenuItem<string>>();
            return CreateTraitFilter(selected.FirstOrDefault()?.Key,
                string.Join(", ", selected.Select(i => i.Text)),
                selected.Skip(1).Select(i => (object?)i.Key));
        }

        public RelayCommand<MenuItem<string>>? ToggleSelectCommand
        {
            // The command is created on first access and the same instance is reused afterwards.
            get { return _toggleSelectItemCommand ??= new RelayCommand<MenuItem<string>>(ToggleSelection); }
        }

        /// <summary>
        /// Only flips the flag; the summary notifications come from
        /// OnSelectableValuePropertyChanged.
        /// </summary>
        private void ToggleSelection(MenuItem<string> selected)
        {
            selected.IsSelected = !selected.IsSelected;
        }

        /// <summary>
        /// Subscribed on every item created in this class, so a selection change made by any path
        /// refreshes SelectedItems and SelectedValuesText.
        /// </summary>
        private void OnSelectableValuePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(MenuItem<string>.IsSelected)))
            {
                OnPropertyChanged(nameof(SelectedItems));
                OnPropertyChanged(nameof(SelectedValuesText));
            }
        }

        /// <summary>
        /// Stops at the first item with a matching key.
        /// </summary>
        private void SelectValue(string filterValue)
        {
            foreach (var value in SelectableValues!)
            {
                if (value.Key == filterValue)
                {
                    value.IsSelected = true;
                    return;
                }
            }

            Logger.LogWarning($"Failed to select filter value '{filterValue}'");
        }

        /// <summary>
        /// Passed to every MenuItem created here; unlike ToggleSelection it also raises the summary
        /// notifications itself.
        /// </summary>
        private void SelectItem(MenuItem<string> item)
        {
            item.IsSelected = !item.IsSelected;
            OnPropertyChanged(nameof(SelectedItems));
            OnPropertyChanged(nameof(SelectedValuesText));
        }
    }
}
