/*
 * Backs the search dialog: it shows the search view model carried by its SearchDialogMessage, lets
 * the user toggle results into a pending selection, and commits them only when OK is pressed. Each
 * selected record is stored with its own commit function, supplied by whoever routed the click
 * through the message. OK runs those functions in turn and then hides the dialog. The selection is
 * cleared and highlights are removed only when the dialog has disappeared, not at confirmation. On
 * appearing, it re-announces the properties that depend on the message, sets the title and runs
 * the search.
 */
using Microsoft.Extensions.Logging;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using Galsanex.Storage.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm.Messaging;
using Mvvm.Core;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Linq;
using Galsanex.Model;
using System.Windows.Input;

namespace Galsanex.ViewModel
{
    public class SearchDialogViewModel : ScreenViewModel<SearchDialogMessage>
    {
        private ICommand _cancelCommand;
        private ICommand _cancelSearchCommand;
        private CommunityToolkit.Mvvm.Input.RelayCommand _createNewCommand;
        private string _title;
        private CommunityToolkit.Mvvm.Input.AsyncRelayCommand _selectOkCommand;
        private CommunityToolkit.Mvvm.Input.AsyncRelayCommand<RecordViewModel> _removeSelectedCommand;

        /// <summary>
        /// Commands are created on first read and then reused, so bindings see the same instance
        /// each time.
        /// </summary>
        public ICommand CancelSearchCommand => _cancelSearchCommand
                                               ?? (_cancelSearchCommand =
                                                   new CommunityToolkit.Mvvm.Input.RelayCommand(CancelSearch));

        public ICommand CreateNewCommand => _createNewCommand
                                            ?? (_createNewCommand =
                                                new CommunityToolkit.Mvvm.Input.RelayCommand(CreateNew));

        /// <summary>
        /// OK is enabled only while at least one record is pending, so every change to _selected
        /// must refresh this command's can-execute state.
        /// </summary>
        public ICommand SelectOkCommand => _selectOkCommand
                                           ?? (_selectOkCommand =
                                               new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(SelectOk, CanSelectOk));

        /// <summary>
        /// Pending selection: each record maps to the function that commits it on OK. Keys are
        /// unique, so adding a record again replaces its function rather than duplicating it.
        /// </summary>
        private readonly Dictionary<RecordViewModel, Func<RecordViewModel, Task>> _selected =
            new Dictionary<RecordViewModel, Func<RecordViewModel, Task>>();

        public SearchDialogViewModel(Microsoft.Extensions.Logging.ILogger logger) : base(logger)
        {
        }

        private bool CanSelectOk()
        {
            return HasSelected;
        }

        private async Task SelectOk()
        {
            // Copy but don't clear _selected until this is done. Otherwise we risk removing any newly confirmed
            // children that are still resolving their tels.
            foreach (var kvp in _selected.ToList())
            {
                Logger.LogDebug($"Confirming selection of {kvp.Key}");
                // Each commit is awaited before the next starts, in the dictionary's enumeration
                // order. An exception stops the loop before the dialog is hidden.
                await kvp.Value(kvp.Key).ConfigureAwait(false);
            }

            // The selection is not cleared here; OnDisappeared does that.
            await this.Message.Hide().ConfigureAwait(false);
        }

        /// <summary>
        /// Un-highlights every pending record before clearing, so no record keeps its highlight
        /// once the dialog is gone.
        /// </summary>
        public override Task OnDisappeared(SearchDialogMessage message)
        {
            foreach (var item in _selected.Keys)
            {
                item.ShowHighlighted = false;
            }
            _selected.Clear();
            return base.OnDisappeared(message);
        }

        /// <summary>
        /// Hands a fresh, unhandled argument object to the message, which chooses between its
        /// subscribers, its callback and hiding.
        /// </summary>
        private async void CreateNew()
        {
            await Message.NotifyCreateNewRequested(new HandledAsyncEventArgs());
        }

        /// <summary>
        /// Both values are derived from the message, so they are false or null until a message is
        /// attached, and OnAppeared re-announces them.
        /// </summary>
        public bool ShowCreateNewButton => Message?.AllowCreatingNew ?? false;

        public SearchViewModel Search => Message?.SearchViewModel;

        /// <summary>
        /// Reads and writes pass straight through to the search view model's box text, and the
        /// setter expects one to be present. Change notification is raised only when the value
        /// actually differs.
        /// </summary>
        public string SearchText
        {
            get => Search?.SearchBoxText;
            set
            {
                if (Search.SearchBoxText != value)
                {
                    Search.SearchBoxText = value;
                    this.OnPropertyChanged(nameof(SearchText));
                }
            }
        }

        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand =
                                             new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(Cancel));
        private async Task Cancel()
        {
            await Message.TryHide().ConfigureAwait(false);
        }

        /// <summary>
        /// Clearing goes through SearchText so that the change notification fires.
        /// </summary>
        private void CancelSearch()
        {
            SearchText = null;
        }

        /// <summary>
        /// ShowCreateNewButton and Search are re-announced because they depend on Message. The
        /// search is awaited before IsSearchAlwaysVisible is set, so the flag changes only after
        /// RunSearchAsync completes.
        /// </summary>
        public override async Task OnAppeared(SearchDialogMessage message)
        {
            await base.OnAppeared(message).ConfigureAwait(false);
            OnPropertyChanged(nameof(ShowCreateNewButton));
            OnPropertyChanged(nameof(Search));
            var search = this.Search;
            Title = message.Title;

            await search.RunSearchAsync(true).ConfigureAwait(false);
            search.IsSearchAlwaysVisible = true;
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty( ref _title, value); }
        }

        /// <summary>
        /// Returns a copy of the keys, so later changes to _selected don't affect a caller's
        /// snapshot.
        /// </summary>
        public IEnumerable<RecordViewModel> Selected => _selected.Keys.ToArray();

        public bool HasSelected => _selected.Count > 0;

        public CommunityToolkit.Mvvm.Input.AsyncRelayCommand<RecordViewModel> RemoveSelectedCommand
            => _removeSelectedCommand 
               ?? (_removeSelectedCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand<RecordViewModel>(RemoveSelected));

        /// <summary>
        /// Un-highlights the record and refreshes everything that depends on the selection,
        /// including OK's enabled state. Removing a record that isn't pending leaves _selected
        /// unchanged but still clears its highlight.
        /// </summary>
        private Task RemoveSelected(RecordViewModel selected)
        {
            _selected.Remove(selected);
            selected.ShowHighlighted = false;
            OnPropertyChanged(nameof(Selected));
            OnPropertyChanged(nameof(HasSelected));
            CommunityToolkit.Mvvm.Input.RelayCommandExtensions.InvalidateCanExecute(_selectOkCommand);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles a click on one of the child entries.
        /// </summary>
        /// <param name="result">The item to be added to the selected search results</param>
        /// <param name="addLinkFunc">The function to run to handle committing the item when the dialog is confirmed with the "OK" button.</param>
        public async Task<bool> UpdateSelectedItem(RecordViewModel result, Func<RecordViewModel, Task> addLinkFunc)
        {
            // Toggle selected state
            if (result.ShowHighlighted)
            {
                // Only a highlighted record that is already pending is removed. A highlighted
                // record missing from _selected falls through and is added.
                if (_selected.ContainsKey(result))
                {
                    await RemoveSelected(result);
                    return true;
                }
            }

            // Example: a first click on an unhighlighted record adds it with addLinkFunc and
            // returns true. A second click finds it highlighted and pending, so it is removed, and
            // that also returns true. Every path returns true.
            _selected[result] = addLinkFunc;

            result.ShowHighlighted = true;
            OnPropertyChanged(nameof(Selected));
            OnPropertyChanged(nameof(HasSelected));
            CommunityToolkit.Mvvm.Input.RelayCommandExtensions.InvalidateCanExecute(_selectOkCommand);
            return true;
        }
    }
}
