/*
 * Edits a string-array trait whose values are picked from a select list, with search and the
 * option to add new list entries. The full list is loaded into a source list that feeds the
 * offered items on the UI thread, and the chosen values stay in the base ValuesSource, which feeds
 * the selected items. Search text changes update the add candidate at once and, after throttling,
 * run a search through a one-slot channel. A lock-guarded dictionary keeps one item editor per
 * list item so that loading, searching and adding reuse the same instances. Entries the user adds
 * wait in a pending list until a full Commit writes them to storage.
 */
using AsyncAwaitBestPractices.MVVM; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using DynamicData.Binding;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Sentry;
using CommunityToolkit.Mvvm.Input;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Color = System.Drawing.Color;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public partial class SelectableListArrayEditor :
    TraitDataArrayEditor<MutableStringTraitData, StringTraitData, string>,
    ISelectableListTraitData, ISelectListRenderer
{
    /// <summary>
    /// The items currently offered for picking; the whole list is replaced on load, after each
    /// search and when the search text is cleared.
    /// </summary>
    private readonly ReadOnlyObservableCollection<SelectableListItemEditor> _selectableItems;
    private readonly ReadOnlyObservableCollection<SelectableListItemEditor> _selectedItems;
    private readonly SourceList<SelectableListItemEditor> _selectableItemsSource;
    /// <summary>
    /// One editor per list item, keyed by the item. Entries are only added, never removed. Searches
    /// run off the UI thread, because the throttle uses the task pool scheduler, so every access
    /// takes this lock.
    /// </summary>
    private readonly Dictionary<SelectListItem, SelectableListItemEditor> _masterList = new();
    /// <summary>
    /// Built from the search text when that text matches no known item; null when the text is blank
    /// or already known.
    /// </summary>
    private SelectListItem? _addCandidate;
    private RelayCommand? _addNewItemCommand;
    private RelayCommand? _clearTextCommand;
    /// <summary>
    /// Items the user added that are not yet in storage; created on the first add and emptied after
    /// a full Commit.
    /// </summary>
    private List<SelectListItem>? _newlyAdded;

    [ObservableProperty]
    private bool _isSearching;

    public SelectableListArrayEditor( IRecordValueEditor host,
        MutableStringTraitData traitData ) :
        base( host, traitData )
    {
        // The constructor throws when this is missing, so CanAddNewItem reads ListOptions without
        // a null check.
        ListOptions = host.Trait.MetaData?.SelectListOptions;

        if ( ListOptions is null )
        {
            throw new InvalidOperationException( "SelectableList traits must specify list options" );
        }

        _selectableItemsSource = new SourceList<SelectableListItemEditor>()
           .DisposeWith( this );

        // ObserveOnUI moves edits made on background threads, such as a search result, onto the UI
        // thread before they reach the bound collection.
        _selectableItemsSource.Connect()
           .ObserveOnUI( host.App )
           .Bind( out _selectableItems )
           .Subscribe()
           .DisposeWith( this );

        // Runs on every keystroke without throttling and gets the current value first because of
        // StartWith.
        SearchTextObservable.Subscribe( UpdateAddCandidate ).DisposeWith( this );

        // With capacity 1 and drop-oldest, at most one pending search text waits for
        // InvalidateSearchText, and a newer text replaces one that has not been taken yet.
        var searchChannel = DataChannel.CreateBoundedWithDropOldest<string>( 1, InvalidateSearchText ).DisposeWith( this );

        // Emits only after 0.8 s without typing, and only trimmed text. If the last text sent was
        // "red", then typing "red " emits "red" again after trimming, and DistinctUntilChanged
        // drops it, so no second search runs.
        SearchTextObservable
           .Throttle( TimeSpan.FromSeconds( 0.8 ), TaskPoolScheduler.Default )
           .Select( t => t?.Trim() )
           .DistinctUntilChanged()
           .Subscribe( searchText => searchChannel.TryWrite( searchText ) )
           .DisposeWith( this );

        // filtered values are bi-directional. They stay in sync as objects
        // are added and removed.
        ValuesSource.Connect()
           .Transform( t => ( SelectableListItemEditor )t )
           .ObserveOnUI( host.App )
           .Bind( out _selectedItems )
           .Subscribe()
           .DisposeWith( this );
    }

    public RelayCommand ClearTextCommand => _clearTextCommand ??= new RelayCommand( ClearText );

    protected internal ISourceList<SelectableListItemEditor> SelectableItemsSource => _selectableItemsSource;

    public ReadOnlyObservableCollection<SelectableListItemEditor> SelectableItems => _selectableItems;

    public ReadOnlyObservableCollection<SelectableListItemEditor> SelectedItems => _selectedItems;

    /// <summary>
    /// Reads ValuesSource directly rather than the UI-bound SelectedItems, so it sees changes
    /// before they are marshalled to the UI.
    /// </summary>
    internal IEnumerable<SelectableListItemEditor> InternalSelectedItems => ValuesSource.Items.OfType<SelectableListItemEditor>();

    public bool IsMultiSelect => ListOptions?.IsMultiSelect ?? false;

    public bool IsColored => ListOptions?.SupportsColor ?? false;

    public SelectListOptions ListOptions { get; }

    public RelayCommand AddNewItemCommand => _addNewItemCommand ??= new RelayCommand( AddNew );

    public SelectListItem? AddCandidate
    {
        get => _addCandidate;
        set
        {
            // CanAddNewItem depends on AddCandidate, so bindings must be told that it changed too.
            if ( SetProperty( ref _addCandidate, value ) )
            {
                OnPropertyChanged( nameof( CanAddNewItem ) );
            }
        }
    }

    /// <summary>
    /// Uses the same three checks as AddNew: UserCanAdd may be true or null but not false, the
    /// project must have no master template project id, and there must be a candidate.
    /// </summary>
    public bool CanAddNewItem =>
        ListOptions.UserCanAdd is not false &&
        string.IsNullOrWhiteSpace( Storage?.StorageInfo?.MasterTemplateProjectId ) &&
        AddCandidate != null;

    /// <summary>
    /// Counts only checked items. It is raised again whenever DisplayValue changes, in the
    /// OnPropertyChanged override below.
    /// </summary>
    public bool HasSelectedValues => InternalSelectedItems.Any( i => i.IsChecked );

    public bool SupportsSearch => true;

    [ObservableProperty]
    [ReactiveProperty]
    [NotNull]
    private string? _searchText;

    IEnumerable<ISelectableListItemEditor> ISelectableListTraitData.SelectableItems => SelectableItems;

    /// <summary>
    /// Navigation keys go to the base class, Skip moves to the next field and Delete unchecks every
    /// selected item. Skip, Delete and all other keys return false.
    /// </summary>
    public override async Task<bool> HandleNumPadKey( NumPadKey key )
    {
        switch ( key )
        {
            case NumPadKey.Prev:
            case NumPadKey.Enter:
            case NumPadKey.Next:
            {
                return await base.HandleNumPadKey( key );
            }
            case NumPadKey.Skip:
            {
                await GoNext();
                break;
            }
            case NumPadKey.Delete:
            foreach ( var item in InternalSelectedItems )
            {
                item.IsChecked = false;
            }
            break;
            case NumPadKey.BackSpace:
            default:
            break;
        }

        return false;
    }

    public override bool HasDefaultEmptyEditor
    {
        get { return false; }
    }

    /// <summary>
    /// Each read builds a new pipeline; the constructor subscribes twice, once for the add
    /// candidate and once for the throttled search.
    /// </summary>
    public IObservable<string> SearchTextObservable => this.ObservePropertyChanged()
                                                            .Where( x => x.PropertyName == nameof( SearchText ) )
                                                            .Select( _ => SearchText )
                                                            .StartWith( SearchText );

    #region ISelectListRenderer

    ILogger ITraitDataRenderer.Logger => Logger;

    IEnumerable<ISelectListItemRenderer> ISelectListRenderer.SelectedItems => SelectedItems;
    #endregion

    /// <summary>
    /// Names the field, the kind of its list and the project whose list data could not be found,
    /// so the log says what is missing.
    /// </summary>
    private static string BuildTraitLoadFailureMessage(Trait trait, SelectListOptions? listOptions, IProjectStorage storage) =>
        $"The list items of '{trait?.Name}' ({trait?.Id}, {(listOptions?.IsMultiSelect == true ? "multi-select" : "single-select")} list) " +
        $"could not be loaded: the list data of project '{storage?.StorageInfo?.MasterTemplateName ?? storage?.StorageInfo?.Name}' was not found";

    /// <summary>
    /// Loads the whole list with a null search text. If loading fails, the offered items are left
    /// unchanged and the exception is rethrown. A missing directory is logged with a descriptive
    /// message; every other failure is also sent to Sentry.
    /// </summary>
    protected override async Task OnLoadAsync()
    {
        IReadOnlyList<SelectListItem>? listOptions;
        try
        {
            listOptions = await SelectListOptions.FindListItems( Storage, null, Trait );
        }
        catch ( Exception e )
        {
            // SelectListOptions.FindListItems -> FindById, which is a FileDataStorage call
            // against the masterTemplate project's datasync.trt. When that file is missing
            // (e.g. Add Test Project not run while in Test mode), a raw DirectoryNotFoundException
            // propagates and the trait never finishes loading -> app starts with no loaded item.
            // Give an actionable message and re-throw.
            if ( e is DirectoryNotFoundException )
            {
                Logger.LogError(
                    e,
                    BuildTraitLoadFailureMessage( Trait, ListOptions, Storage ) );
            }
            else
            {
                Logger.LogError( e, "Failed to load project lists for {Trait}", Trait );
                SentrySdk.CaptureException( e );
            }
            throw;
        }

        // Edit batches the clear and the add into one change set, so the bound view gets a single
        // update instead of an empty list first.
        _selectableItemsSource.Edit( s =>
        {
            s.Clear();
            // ToSelectableTraitData reuses editors that are already selected values, so their
            // checked state survives a reload.
            s.AddRange( listOptions.Select( ToSelectableTraitData ) );
        } );
    }

    /// <summary>
    /// Pending new items are inserted one by one before the base commit. A soft save leaves them
    /// pending so a later full commit still writes them. The list is cleared only after every
    /// insert has completed.
    /// </summary>
    public override async Task Commit()
    {
        if ( _newlyAdded?.Count > 0 )
        {
            if ( IsSoftSaving )
            {
                Logger.LogDebug( "new select list items will not be saved to database during a soft save" );
            }
            else
            {
                Logger.LogInformation( "Saving {Count} new list items to {Trait}", _newlyAdded.Count, TraitName );
                foreach ( var newItem in _newlyAdded )
                {
                    await SelectListOptions.InsertListItem( newItem, Storage, Trait );
                }

                Logger.LogDebug( "Clearing the newly added list since they've been stored with the list" );
                _newlyAdded.Clear();
            }
        }

        await base.Commit();
    }

    /// <summary>
    /// When an item is checked, the loop walks the selected items: in single-select mode every
    /// other item is unchecked, and if the item is already among the values it is checked again
    /// instead of being added twice. When an item is unchecked, it is removed from the values. For
    /// example, in single-select mode with A selected, checking B unchecks A, adds B and then moves
    /// to the next field.
    /// </summary>
    public async void OnItemSelectionChanged( SelectableListItemEditor item, bool value )
    {
        if ( value )
        {
            var found = false;
            foreach ( var otherItem in InternalSelectedItems )
            {
                if ( otherItem != item )
                {
                    if ( !IsMultiSelect )
                    {
                        otherItem.IsChecked = false;
                    }

                    continue;
                }

                item.IsChecked = true;
                found = true;
            }

            if ( !found )
            {
                ValuesSource.Add( item );
            }
        }
        else
        {
            ValuesSource.Remove( item );
        }

        InvalidateDisplayValue();

        if ( value && !IsMultiSelect )
        {
            await GoNext();
        }
    }

    /// <summary>
    /// Keeps bindings on HasSelectedValues current, because that property is computed and raises no
    /// change of its own.
    /// </summary>
    protected override void OnPropertyChanged( PropertyChangedEventArgs e )
    {
        base.OnPropertyChanged( e );
        if ( e.PropertyName == nameof( DisplayValue ) )
        {
            OnPropertyChanged( nameof( HasSelectedValues ) );
        }
    }

    /// <summary>
    /// Queries storage with the text and maps each result to its existing editor from the master
    /// list, or to a new one. It then appends pending new items, which storage cannot return yet,
    /// whose text contains the search text ignoring case; for example, a pending "Crimson" matches
    /// "rim". The result replaces the offered items.
    /// </summary>
    public async Task<IReadOnlyList<SelectableListItemEditor>> Search( string? searchText )
    {
        var listOptions = await SelectListOptions.FindListItems( Storage, searchText, Trait );
        ObservableCollection<SelectableListItemEditor> matchingItems;
        lock ( _masterList )
        {
            // ToSelectableTraitData can take this lock again through UpdateMasterList; C# lock is
            // reentrant on the same thread, so this does not block.
            matchingItems = new ObservableCollection<SelectableListItemEditor>( listOptions.Select( m => _masterList.ContainsKey( m ) ? _masterList[m] : ToSelectableTraitData( m ) ) );

            if ( _newlyAdded != null )
            {
                foreach ( var newItem in _newlyAdded )
                {
                    if ( !_masterList.ContainsKey( newItem ) || !newItem.Text.ToLowerInvariant().Contains( searchText.ToLowerInvariant() ) )
                    {
                        continue;
                    }

                    matchingItems.Add( _masterList[newItem] );
                }
            }
        }

        _selectableItemsSource.Edit( s =>
        {
            s.Clear();
            s.AddRange( matchingItems );
        } );
        return matchingItems;
    }

    /// <summary>
    /// The filter value is converted to a string. Equal and IsNotNullOrEmpty are true when any
    /// selected item matches it, and NotEqual and IsNullOrEmpty are the negation. Other
    /// comparisons, and conversions that throw, which are logged as a warning, fall through to the
    /// base evaluation.
    /// </summary>
    protected override bool? InternalEvaluateCondition( TraitFilter filter )
    {
        try
        {
            var stringValue = filter.Value == null
                ? null
                : Convert.ToString( filter.Value );
            switch ( filter.Comparison )
            {
                case Comparison.Equal:
                case Comparison.IsNotNullOrEmpty:
                {
                    if ( SelectedItems == null )
                    {
                        return stringValue == null;
                    }

                    bool ListItemValueEquals( SelectableListItemEditor item )
                    {
                        return MatchesValue( item, stringValue );
                    }

                    return InternalSelectedItems.Any( ListItemValueEquals );
                }
                case Comparison.NotEqual:
                case Comparison.IsNullOrEmpty:
                {
                    if ( SelectedItems == null )
                    {
                        return stringValue != null;
                    }

                    bool ListItemValueEquals( SelectableListItemEditor item )
                    {
                        return MatchesValue( item, stringValue );
                    }

                    return !InternalSelectedItems.Any( ListItemValueEquals );
                }
            }
        }
        catch ( Exception e )
        {
            Logger.LogWarning( $"Failed to convert filter {filter.DisplayName} value {filter.Value} to bool{Environment.NewLine}{e.Message}" );
        }

        return base.InternalEvaluateCondition( filter );
    }

    /// <summary>
    /// A match on the list item ID counts whether or not the item is checked. A text match ignores
    /// case and counts only if the item is checked. For example, the filter "Red" against a checked
    /// item shown as "red" is true, and against the same item unchecked it is false.
    /// </summary>
    private static bool MatchesValue( SelectableListItemEditor item, string? compareValue )
    {
        if ( compareValue is not null && compareValue == item.ListItem?.Id )
        {
            return true;
        }

        return item.DisplayValue?.ToLower() == compareValue?.ToLower()
               && item.IsChecked;
    }

    /// <summary>
    /// Registers the candidate as pending and creates an editor for it with isNew true. It records
    /// the editor in the master list, offers it if it is not already offered, checks it and then
    /// clears the search.
    /// </summary>
    private void AddNew()
    {
        if ( ListOptions?.UserCanAdd is false )
        {
            Logger.LogWarning( "List options do not allow users to add new selection items" );
            return;
        }

        var masterTemplate = Storage?.StorageInfo?.MasterTemplateProjectId;
        if ( !string.IsNullOrWhiteSpace( masterTemplate ) )
        {
            Logger.LogWarning( "Consumer projects can't add new select list values; they must be added in the master template project" );
            return;
        }

        if ( AddCandidate is not { } candidate )
        {
            return;
        }

        _newlyAdded ??= new List<SelectListItem>();
        _newlyAdded.Add( candidate );

        var selected = ( SelectableListItemEditor )CreateEditor( candidate.Id, true );
        selected.ListItem = candidate;
        UpdateMasterList( selected );

        if ( !_selectableItemsSource.Items.Contains( selected ) )
        {
            _selectableItemsSource.Add( selected );
        }

        selected.IsChecked = true;
        // Clearing the text makes UpdateAddCandidate set AddCandidate to null. After the throttle,
        // InvalidateSearchText receives an empty text and shows every editor in the master list
        // again.
        SearchText = null;
    }

    // bound to on search text
    private void ClearText()
    {
        SearchText = null;
    }

    /// <summary>
    /// Looks in three places in order: the offered list, then the master list (whose editor is
    /// given the incoming item instance), and only then creates a new editor.
    /// </summary>
    private SelectableListItemEditor CreateSelectableItem( SelectListItem item )
    {
        if ( _selectableItemsSource.Count > 0 )
        {
            // existing instance
            var selectableItem = _selectableItemsSource.Items.FirstOrDefault( i => i.ListItem == item );
            if ( selectableItem != null )
            {
                return selectableItem;
            }
        }

        // DataSync has a bug/quirk where it can return a new instance of a
        // select list item with a different ID than the one in the list
        // this addresses both but they shouldn't be used in parallel
        SelectableListItemEditor? existing;
        lock ( _masterList )
        {
            existing = _masterList.ContainsKey( item ) ? _masterList[item] : null;
        }
        if ( existing != null )
        {
            existing.ListItem = item;
            UpdateMasterList( existing );
            return existing;
        }

        // Passing isNew as true makes CreateEditor pass false for its last constructor argument.
        var selected = ( SelectableListItemEditor )CreateEditor( item.Id, true );
        selected.ListItem = item;

        selected.SkipLoad();
        UpdateMasterList( selected );

        if ( item.Id != selected.ListItem.Id )
        {
            Logger.LogWarning( $"The viewmodel mapped to {item.Id}:{item.Text} does not match the list item ID assigned: {selected.ListItem.Id}:{selected.ListItem.Text}" );
        }

        return selected;
    }

    /// <summary>
    /// The first editor registered for a list item stays; later editors for an equal item, and
    /// editors with no list item, are ignored.
    /// </summary>
    private void UpdateMasterList( SelectableListItemEditor match )
    {
        lock ( _masterList )
        {
            if ( match.ListItem != null && !_masterList.ContainsKey( match.ListItem ) )
            {
                _masterList.Add( match.ListItem, match );
            }
        }
    }

    /// <summary>
    /// IsSearching stays true for the whole call and is reset in the finally block, including on
    /// the early return for empty text and on a failed search.
    /// </summary>
    private async Task InvalidateSearchText( string? searchText, CancellationToken cancellationToken )
    {
        try
        {
            IsSearching = true;
            // Empty text does not query storage. It restores all editors in the master list, which
            // includes items first seen in earlier searches.
            if ( string.IsNullOrEmpty( searchText ) )
            {
                _selectableItemsSource.Edit( s =>
                {
                    s.Clear();
                    lock ( _masterList )
                    {
                        // ToList copies the values while the lock is held, so AddRange does not
                        // enumerate the dictionary while another thread changes it.
                        s.AddRange( _masterList.Values.ToList() );
                    }
                } );
                return;
            }

            await Search( searchText );
        }
        finally
        {
            IsSearching = false;
        }
    }

    /// <summary>
    /// Looks first among the current values, matching by list item or by a stored value equal to
    /// the item ID. A match is given the item instance and registered. Next it looks in the offered
    /// list, and only then calls CreateSelectableItem.
    /// </summary>
    private SelectableListItemEditor ToSelectableTraitData( SelectListItem i )
    {
        if ( ValuesCount > 0 )
        {
            var item = ValuesSource.Items.OfType<SelectableListItemEditor>()
               .FirstOrDefault( e => e.ListItem == i || e.Value == i.Id );
            if ( item != null )
            {
                item.ListItem = i;
                UpdateMasterList( item );
                return item;
            }
        }

        if ( _selectableItemsSource.Count > 0 )
        {
            var selectableItem = _selectableItemsSource.Items.FirstOrDefault( e => e.ListItem == i );
            if ( selectableItem != null )
            {
                return selectableItem;
            }
        }

        return CreateSelectableItem( i );
    }

    /// <summary>
    /// Text already known, compared by exact and case-sensitive equality with a master-list item,
    /// gives no candidate. For colored lists a color is generated only while the candidate has
    /// none; afterwards it is carried over. For example, typing "Te" generates a color, and "Tea"
    /// keeps it.
    /// </summary>
    private void UpdateAddCandidate( string? searchText )
    {
        bool known;
        lock ( _masterList )
        {
            known = !string.IsNullOrWhiteSpace( searchText ) && _masterList.Keys.Any( i => i.Text == searchText );
        }

        if ( string.IsNullOrWhiteSpace( searchText ) || known )
        {
            AddCandidate = null;
            return;
        }

        var candidate = new SelectListItem( searchText );
        if ( IsColored )
        {
            if ( AddCandidate?.Color == null )
            {
                candidate = candidate.GenerateColor();
            }
            else
            {
                candidate = candidate with { Color = AddCandidate.Color };
            }
        }

        AddCandidate = candidate;
    }

    protected override TraitDataArrayItemEditor<MutableStringTraitData, StringTraitData, string> CreateEditor(
        string? value,
        bool isNew )
    {
        // The last argument is true only for an existing, non-empty value; new items and empty
        // values get false.
        return new SelectableListItemEditor( this, value, !isNew && !string.IsNullOrEmpty( value ) );
    }
}
