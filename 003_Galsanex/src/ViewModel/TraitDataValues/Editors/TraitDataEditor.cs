using CommunityToolkit.Mvvm.Input;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using DorneBex.Mvvm.ViewModel;
using Galsanex.Properties;
using Mvvm.Core.Notification;
using Galsanex.Storage.Model.Logic;
namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
///     Base class for TraitDataValue editors
/// </summary>
public abstract partial class TraitDataEditor : ViewModelBase, ITraitDataEditor {
    /// <summary>
    ///     Value to use as the display value when the trait is skipped
    /// </summary>
    public const string SkipDisplay = "Ø";

    private IList<MenuItem>? _actionKeys;
    private bool _allowRawEdit;
    private AsyncRelayCommand? _clearCommand;
    private CustomKey[]? _customKeys;
    private string? _displayValue;
    private bool _hasChangesAfterLoad;
    private InputScope? _inputScope;
    private bool _isFocused;
    private AsyncRelayCommand? _nextCommand;
    private bool _readOnly;
    private AsyncRelayCommand? _skipCommand;
    private AppIcon? _traitIcon;
    private ICommand? _viewDetailsCommand;
    private string? _traitIconColor = "#777777";
    private bool _shouldGoNext = true;

    /// <summary>
    ///     When raised, the actual record has passed validation. This implies that the data is committed to the record
    /// </summary>
    public event EventHandler<AsyncEventArgs>? CommittedToRecord;

    /// <summary>
    ///     Event raised when the value associated with this editor is requested to go to the next value
    /// </summary>
    public event EventHandler<HandledEventArgs>? PreviewGoNext;

    /// <summary>
    ///     Event raised when the View Details command is called
    /// </summary>
    public event EventHandler<HandledAsyncEventArgs>? PreviewViewDetails;

    /// <summary>
    ///     Creates the editor for the trait data hosted by the specified value editor
    /// </summary>
    /// <param name="host">Value editor hosting this trait data editor</param>
    /// <param name="traitData">Trait data to edit</param>
    /// <param name="logger">Logger for this editor</param>
    protected TraitDataEditor(IRecordValueEditor host, IMutableTraitData traitData, ILogger logger) : base(logger)
    {
        Parent = host ?? throw new ArgumentNullException();
        // This throws only when both are null. A null traitData alone passes this check.
        if (Parent.Trait == null && traitData == null) throw new ArgumentNullException();

        TraitData = traitData;
        var inputScope = Trait.MetaData?.InputScope;
        if (inputScope.HasValue) InputScope = inputScope;

        // A mismatched TraitId is tolerated only when the data types agree. The trait data is then
        // re-pointed at the parent's Trait. Different data types throw.
        if (traitData.TraitId != Trait.Id)
        {
            Logger.LogWarning(
                $"The traitdata Trait {traitData.TraitId} does not match the trait '{Trait.Name}':{Trait.Id}");
            if (traitData.DataType != Trait.DataType)
                throw new InvalidOperationException("The TraitId for the TraitData must match the Trait");
            traitData.Trait = Trait;
        }

        // The subscription relays IsSelected changes. It exists only for a concrete
        // RecordValueEditor, and Dispose unsubscribes under the same condition.
        if (Parent is RecordValueEditor r) r.PropertyChanged += OnParentPropertyChanged;

        NumPadCommand = new AsyncRelayCommand<NumPadKey>(OnNumPadClick);
        // Skipped trait data opens showing the skip marker.
        if (traitData.IsSkipped) DisplayValue = SkipDisplay;

        // Custom and Yes/No keys start disabled. LoadCustomKeys and derived types re-enable those
        // they support.
        DisabledKeys = new ObservableCollection<NumPadKey>
        {
            NumPadKey.Custom1,
            NumPadKey.Custom2,
            NumPadKey.Yes,
            NumPadKey.No
        };
        LoadCustomKeys(Trait.MetaData?.CustomKeys);
        IsExisting = traitData.Original?.IsActive ?? false;
        DisplayValues = new ReadOnlyObservableCollection<TraitDataDisplayValue>(
            new ObservableCollection<TraitDataDisplayValue> { new(this) });
    }

    /// <summary>
    ///     Attempts to create a TraitDataEditor for the specified record data.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="storage"></param>
    /// <returns></returns>
    public static async Task<TraitDataEditor?> Create(RecordData data, IProjectStorage storage)
    {
        // The record is edited through a standalone editor. The result is that editor's trait data
        // editor, which may be null.
        var mutable = await data.Record.ToEditableObject();

        var editor = new StandaloneRecordTraitEditor(data, mutable, storage);
        await editor.Load();
        // Only the trait data editor is handed on, so its commit saves the record through the
        // standalone editor.
        editor.ValueEditor.TraitData.CommittedToRecord += editor.OnSaveRecord;

        return editor.ValueEditor.TraitData;
    }

    /// <summary>
    ///     Attempts to create a TraitDataEditor for the specified trait data. The parent's trait data will be replaced if
    ///     successful
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public static TraitDataEditor? Create(IRecordValueEditor parent, TraitDataBase? data = null)
    {
        var trait = parent.Trait;
        // The data must match the trait's DataType, because a mismatched type makes the cast
        // throw. Null data passes every cast.
        switch (trait.DataType)
        {
            case DataType.String:
                return StringTraitDataEditor.Create(parent, (StringTraitData?)data);
            case DataType.Number:
                return NumberTraitDataEditor.Create(parent, (NumberTraitData?)data);
            case DataType.Decimal:
                return DecimalTraitDataEditor.Create(parent, (DecimalTraitData?)data);
            case DataType.Bool:
                return BoolTraitDataEditor.Create(parent, (BoolTraitData?)data);
            case DataType.DateTime:
                return DateTimeTraitDataEditor.Create(parent, (DateTimeTraitData?)data);
            case DataType.Link:
                return LinkTraitDataEditor.Create(parent, (LinkTraitData?)data);
            case DataType.Attachment:
                return AttachmentTraitDataEditor.Create(parent, (AttachmentTraitData?)data);
            case DataType.GeoSpatial:
                return GeoSpatialTraitDataEditor.Create(parent, (GeoSpatialTraitData?)data);
            case DataType.Blob:
            default:
                // Scan and unknown types get a fire-and-forget toast, so Create stays synchronous
                // and returns null.
                ToastNotification.ShowWarning(
                        string.Format(StringResources.TraitData_UnsupportedFieldFormat, trait.Name))
                    .SafeFireAndForget(parent.Logger);
                return null;
        }
    }

    /// <summary>
    ///     Set of values which can be displayed for this trait data. This list will only contain 1 item unless the trait has
    ///     <see cref="MetaData.TraitMetaData.MultiValue">MultiValue</see> as true
    /// </summary>
    public virtual ReadOnlyObservableCollection<TraitDataDisplayValue> DisplayValues { get; }

    /// <summary>
    ///     Indicates if the trait should be skipped. Currently is only true if DisplayValue is the <see cref="SkipDisplay" />
    ///     value.
    /// </summary>
    public bool IsSkipped => DisplayValue == SkipDisplay || (TraitData.IsSkipped && string.IsNullOrEmpty(DisplayValue));

    /// <summary>
    ///     Optional set of custom keys to display
    /// </summary>
    public CustomKey[]? CustomKeys
    {
        get => _customKeys;
        private set => SetProperty(ref _customKeys, value);
    }

    /// <summary>
    ///     Command to invoke when a key on the number pad is triggered
    /// </summary>
    public AsyncRelayCommand<NumPadKey> NumPadCommand { get; }

    /// <summary>
    ///     Set of keys which should be disabled or excluded from the number pad
    /// </summary>
    public ObservableCollection<NumPadKey> DisabledKeys { get; }

    /// <summary>
    ///     Indicates if this editor was generated using existing TraitData from the data project
    /// </summary>
    public bool IsExisting { get; protected set; }

    /// <summary>
    ///     Indicates if this editor is current in a soft saving process
    /// </summary>
    protected bool IsSoftSaving => Parent.RecordEditor?.IsSoftSaving ?? false;

    /// <summary>
    ///     Reference to the TraitData
    /// </summary>
    public IMutableTraitData TraitData { get; protected set; }

    /// <summary>
    ///     Indicates if this value was marked for deletion
    /// </summary>
    protected internal bool MarkedForDelete
    {
        get => TraitData.Deleted;
        private set
        {
            if (value != TraitData.Deleted)
            {
                TraitData.Deleted = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    ///     Indicates if this is a completion task which has not been completed
    /// </summary>
    public virtual bool IsUncompletedTask => IsCompletionTask && !ExistsInDatabase;

    /// <summary>
    ///     Indicates if this field completes its task form once it has a value (a link whose
    ///     relationship settings say so)
    /// </summary>
    public bool IsCompletionTask => RecordTypeTrait?.GetRelationshipMetaData()?.CompletesTask == true;

    /// <summary>
    ///     Retrieves the currently set DisplayValue without custom handling
    /// </summary>
    protected string? CurrentDisplayValue => _displayValue;

    /// <summary>
    ///     Indicates if the input was computed via some external operation
    /// </summary>
    public bool AutoComputed { get; set; }

    /// <summary>
    ///     Indicates if the raw value access is allowed for this TraitData editor. DisplayValue is always still available
    /// </summary>
    protected bool AllowRawEdit
    {
        get => _allowRawEdit;
        set
        {
            if (SetProperty(ref _allowRawEdit, value, false)) OnPropertyChanged(nameof(PreventDirectEdit));
        }
    }

    /// <summary>
    ///     Updates the read only caret visible state
    /// </summary>
    public virtual bool IsReadOnlyCaretVisible => true;

    /// <summary>
    ///     Skips this trait field
    /// </summary>
    public AsyncRelayCommand SkipCommand => _skipCommand ??= new AsyncRelayCommand(Skip, CanSkip);

    /// <summary>
    ///     Indicates if the view details command is available for this TraitData editor
    /// </summary>
    public bool IsDetailsViewAvailable => CanViewDetails();

    /// <summary>
    ///     Indicates if there is a corresponding TraitData in the database
    /// </summary>
    public bool ExistsInDatabase => TraitData.Original?.IsActive ?? false;

    /// <summary>
    ///     Indicates if this editor is in a valid state. Invalid fields will prevent save
    /// </summary>
    public virtual bool IsValid
    {
        get => _isValid;
        set => SetProperty(ref _isValid, value);
    }

    private bool _isValid = true;

    /// <summary>
    ///     Indicates if changes were made after load
    /// </summary>
    public bool HasChangesAfterLoad
    {
        // The stored flag is ignored until the editor is loaded, so a flag set earlier reads as
        // false.
        get => IsLoaded && _hasChangesAfterLoad;
        protected internal set => _hasChangesAfterLoad = value;
    }

    /// <summary>
    ///     Indicates if this TraitData is currently loaded. Changes can be tracked against unloaded fields
    /// </summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    ///     Indicates if the value can be edited
    /// </summary>
    public bool IsEditable => !ReadOnly;

    /// <summary>
    ///     Moves to the next editable field
    /// </summary>
    public ICommand NextCommand => _nextCommand ??= new AsyncRelayCommand(GoNext);

    /// <summary>
    ///     Command to go to the previous field
    /// </summary>
    public ICommand? PreviousCommand => Parent.PreviousCommand;

    /// <summary>
    ///     Command to invoke when this item is selected
    /// </summary>
    public ICommand? SelectedCommand => Parent.SelectCommand;

    /// <summary>
    ///     Indicates if this editor has focus
    /// </summary>
    public bool IsFocused
    {
        get => _isFocused;
        set
        {
            var change = SetProperty(ref _isFocused, value);
            if (value)
            {
                // Focused fires on every assignment of true, even when focus did not change.
                Focused?.Invoke(this, EventArgs.Empty);
                // Focus moves only one way: the previously selected editor's trait data loses
                // focus before this parent is selected.
                if (Parent.RecordEditor.Selected is { } select && select != Parent)
                {
                    Logger.LogDebug(
                        "Deselecting '{current}' because '{trait}' received focus",
                        Parent.RecordEditor.Selected.Text,
                        TraitName);
                    if (Parent.RecordEditor.Selected.TraitData is { } selectedData) selectedData.IsFocused = false;
                }

                if (Parent.RecordEditor.Selected != Parent)
                {
                    Logger.LogDebug("Selecting {TraitName} since it received focus", TraitName);
                    // Selection runs fire-and-forget, so the setter returns before the parent is
                    // selected. SelectedCommand is assumed non-null here.
                    SelectedCommand!.ExecuteAsync().SafeFireAndForget(Logger);
                }
            }
            else if (change)
            {
                Logger.LogDebug("{Trait} lost focus", TraitName);
            }
        }
    }

    /// <summary>
    ///     Indicates if the user input can be updated. This value is always readonly in the training data editor
    /// </summary>
    public bool ReadOnly
    {
        get => _readOnly;
        set
        {
            if (SetProperty(ref _readOnly, value)) OnPropertyChanged(nameof(IsEditable));
        }
    }

    /// <summary>
    ///     Indicates if the keyboard should be a multiline keyboard for this trait
    /// </summary>
    public virtual bool IsMultiline => false;

    /// <summary>
    ///     Name of the <see cref="InputScope" /> for accessing keyboard
    /// </summary>
    public string? InputScopeName => InputScope?.ToString();

    /// <summary>
    ///     <see cref="InputScope" /> indicating desired keyboard to present to user when making an input on this field.
    /// </summary>
    public InputScope? InputScope
    {
        get => _inputScope;
        set => SetProperty(ref _inputScope, value);
    }

    /// <summary>
    ///     Trait edited by this editor
    /// </summary>
    public Trait Trait => Parent.Trait;

    /// <summary>
    ///     Name the record type shows for the edited trait
    /// </summary>
    public string TraitName => RecordTypeTrait.GetTraitName();

    /// <summary>
    ///     Description of the field
    /// </summary>
    public string? Description => Parent.Description;

    /// <summary>
    ///     Record type specific settings for the trait
    /// </summary>
    public RecordTypeTrait? RecordTypeTrait => Parent.RecordTypeTrait;

    /// <summary>
    ///     Record being edited
    /// </summary>
    public MutableRecord Record => Parent.Record;

    /// <summary>
    ///     Storage of the current project
    /// </summary>
    public IProjectStorage Storage => Parent.Storage;

    /// <summary>
    ///     Current application
    /// </summary>
    public IApplication App => Parent.App;

    /// <summary>
    ///     Value displayed to the user for this trait data
    /// </summary>
    public string? DisplayValue
    {
        // A non-null custom display value hides the stored one, so assignments to the setter are
        // not visible through the getter while it is non-null.
        get => GetCustomDisplayValue() ?? _displayValue;
        set
        {
            // Clearing a skipped field shows the skip marker again rather than an empty value.
            if (value == null && TraitData.IsSkipped) value = SkipDisplay;

            // The previous value is captured before SetProperty overwrites the field.
            // OnDisplayValueChanged runs only when the value actually changed.
            var previous = _displayValue;
            if (SetProperty(ref _displayValue, value)) OnDisplayValueChanged(previous, value);
        }
    }

    /// <inheritdoc />
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only DisplayValue and a derived "Value" property count as edits. Changes made before
        // load, or while the parent is loading, never set HasChangesAfterLoad.
        if (e.PropertyName is nameof(DisplayValue) or "Value")
            if (IsLoaded && !Parent.IsLoading)
                HasChangesAfterLoad = true;
    }

    /// <summary>
    ///     Value editor hosting this editor
    /// </summary>
    public IRecordValueEditor Parent { get; }

    /// <summary>
    ///     Optional icon for this trait data
    /// </summary>
    public virtual AppIcon TraitIcon
    {
        // The icon is resolved from the record type trait on first read and cached.
        // GetValueOrDefault yields 0 when none exists.
        get => (_traitIcon ??= RecordTypeTrait.GetIcon()).GetValueOrDefault();
        set => SetProperty(ref _traitIcon, value);
    }

    /// <summary>
    ///     HTML color to use for the trait icon color
    /// </summary>
    public string? TraitIconColor
    {
        get => _traitIconColor;
        set => SetProperty(ref _traitIconColor, value);
    }

    /// <summary>
    ///     Indicates if this trait data has an icon to display
    /// </summary>
    public virtual bool HasIcon =>
        _traitIcon is not null && TraitIcon != 0 && TraitIcon != AppIcon.TraitText;

    /// <summary>
    ///     Indicates if direct edits are prevented on the raw value of this TraitDataEditor. If true, values must be edited
    ///     using the DisplayValue
    /// </summary>
    public bool PreventDirectEdit
    {
        // ReadOnly forces true whatever the setter stored, because the setter only changes
        // AllowRawEdit.
        get => !AllowRawEdit || ReadOnly;
        set => AllowRawEdit = !value;
    }

    /// <summary>
    ///     Indicates if this item is currently selected
    /// </summary>
    public bool IsSelected => Parent.IsSelected;

    /// <summary>
    ///     Action key menu items to present to the user.
    /// </summary>
    public IList<MenuItem>? ActionKeys
    {
        get => _actionKeys;
        set => SetProperty(ref _actionKeys, value);
    }

    /// <summary>
    ///     Indicates if custom trait data clear operations are allowed. This value is always false in the training project
    ///     editor
    /// </summary>
    public bool CanClear { get; set; } = true;

    /// <summary>
    ///     Action when the clear command is invoked
    /// </summary>
    public ICommand? ClearCommand
    {
        get
        {
            // When CanClear is false and no command exists yet, this returns null. Once created,
            // the command keeps being returned.
            if (_clearCommand == null && !CanClear) return null;
            return _clearCommand ??= new AsyncRelayCommand(Clear);
        }
    }

    /// <summary>
    ///     Command to view trait data details
    /// </summary>
    public ICommand? ViewDetailsCommand
    {
        get => _viewDetailsCommand;
        set
        {
            // IsDetailsViewAvailable is re-announced only when the command reference changes, not
            // when its CanExecute result changes.
            if (SetProperty(ref _viewDetailsCommand, value))
                OnPropertyChanged(nameof(IsDetailsViewAvailable));
        }
    }

    /// <summary>
    ///     Raises the <see cref="PreviewViewDetails" /> event and executes the <see cref="ViewDetailsCommand" />
    /// </summary>
    /// <param name="e">Handled event arguments. If handled is true, the action is considered handled externally</param>
    protected virtual void RaisePreviewViewDetails(HandledAsyncEventArgs e)
    {
        PreviewViewDetails?.Invoke(this, e);
    }

    /// <summary>
    ///     Ensures this TraitData editor is up to date with the input TraitData
    /// </summary>
    /// <param name="traitData"></param>
    protected void UpdateTraitData(IMutableTraitData traitData)
    {
        TraitData = traitData;
        OnPropertyChanged(nameof(DisplayValue));
    }

    /// <summary>
    ///     Invoked when a key is pressed on the number pad
    /// </summary>
    protected virtual async Task OnNumPadClick(NumPadKey key)
    {
        await HandleNumPadKey(key).ConfigureAwait(false);
    }

    /// <summary>
    ///     Attempts to retrieve the numeric meta data for a specific trait record type. If not specified, the general trait
    ///     data meta data will be used
    /// </summary>
    /// <returns></returns>
    public NumericTraitMetaData? GetNumericMetaData()
    {
        // Record type metadata wins over the general trait metadata.
        return RecordTypeTrait?.MetaData?.NumericMetaData ?? Trait.MetaData?.NumericMetaData;
    }

    /// <summary>
    ///     Loads the custom keys into the disabled keys list. This method must be called in concrete types
    /// </summary>
    /// <param name="customKeys"></param>
    protected void LoadCustomKeys(CustomKey[]? customKeys)
    {
        // Null keeps the current CustomKeys and leaves every custom key disabled.
        if (customKeys is null) return;
        CustomKeys = customKeys;
        // Custom1 is enabled for one or more keys and Custom2 for two or more. Keys beyond the
        // second have no number pad key. An empty array leaves both disabled.
        if (customKeys.Length > 0) DisabledKeys.Remove(NumPadKey.Custom1);
        if (customKeys.Length > 1) DisabledKeys.Remove(NumPadKey.Custom2);
    }

    /// <summary>
    ///     Gets the record data for this editor
    /// </summary>
    protected abstract RecordData GetRecordData();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            ViewDetailsCommand = null;
            if (Parent is RecordValueEditor r) r.PropertyChanged -= OnParentPropertyChanged;
        }
    }

    /// <summary>
    ///     Marks this item for delete
    /// </summary>
    protected void MarkForDelete()
    {
        MarkForDelete(true);
    }

    /// <summary>
    ///     Sets the delete mark
    /// </summary>
    /// <param name="delete"></param>
    protected internal virtual void MarkForDelete(bool delete)
    {
        // Unchanged marks return early, so nothing is logged or notified.
        if (delete == MarkedForDelete) return;

        Logger.LogDebug(delete
            ? $"Marking {TraitName} {DisplayValue} for deletion"
            : $"Removing mark for deletion flag from {TraitName}");
        MarkedForDelete = delete;
    }

    /// <summary>
    ///     Raised when this element receives focus
    /// </summary>
    public event EventHandler? Focused;

    /// <summary>
    ///     Getter for the <see cref="SkipCommand" />. Determines if the field is skippable
    /// </summary>
    /// <returns></returns>
    private bool CanSkip()
    {
        // The field is skippable unless the record type trait is explicitly Required. A null
        // parent or record type trait allows skipping.
        return Parent?.RecordTypeTrait?.Required != true;
    }

    /// <summary>
    ///     Tests if view details is currently available
    /// </summary>
    /// <returns></returns>
    protected virtual bool CanViewDetails()
    {
        return ViewDetailsCommand?.CanExecute(null) == true;
    }

    /// <summary>
    ///     Invoked when the view details command is invoked
    /// </summary>
    /// <returns></returns>
    protected virtual async Task ViewDetails()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    ///     Method invoked when the delete key is triggered
    /// </summary>
    protected virtual async Task Clear()
    {
        await OnDeleteKey();
    }

    /// <summary>
    ///     Invoked when a numpad key is triggered
    /// </summary>
    /// <param name="key"></param>
    public virtual async Task<bool> HandleNumPadKey(NumPadKey key)
    {
        var handled = false;
        switch (key)
        {
            case NumPadKey.Prev:
                // Prev is handled only when the parent offers a previous command.
                if (PreviousCommand is not null)
                {
                    await PreviousCommand.ExecuteAsync().ConfigureAwait(false);
                    handled = true;
                }

                break;
            case NumPadKey.Skip:
                await Skip().ConfigureAwait(false);
                handled = true;
                break;
            case NumPadKey.Enter or NumPadKey.Next:
                // Enter on a multiline field is left unhandled so the text input can take the
                // newline. Next always advances.
                if (!IsMultiline || key != NumPadKey.Enter)
                {
                    if (NextCommand is not null)
                    {
                        await NextCommand.ExecuteAsync().ConfigureAwait(false);
                        handled = true;
                    }
                }

                break;
            case NumPadKey.Delete:
                handled = await OnDeleteKey();
                break;
            case NumPadKey.BackSpace:
                // Backspace always reports handled, even on an empty value.
                OnBackSpace();
                handled = true;
                break;
        }

        return handled;
    }

    /// <summary>
    ///     Technically handles custom key keys, but return false to be overridden by the concrete type
    /// </summary>
    /// <param name="customKey"></param>
    /// <returns></returns>
    protected internal virtual bool HandleCustomKey(CustomKey customKey)
    {
        // A key is appended only to an existing value, so "12" plus "A" gives "12A". A null
        // display or a key without text is left unhandled.
        if (customKey?.DisplayKey is null || DisplayValue is null)
            return false;
        DisplayValue += customKey.DisplayKey;
        return true;
    }

    /// <summary>
    ///     Skips this value
    /// </summary>
    protected virtual async Task Skip()
    {
        // An existing value is kept, and only an empty field gets the skip marker before
        // advancing.
        if (string.IsNullOrEmpty(DisplayValue)) DisplayValue = SkipDisplay;

        if (NextCommand is not null) await NextCommand.ExecuteAsync().ConfigureAwait(false);
    }

    private void OnParentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName?.Equals(nameof(IRecordValueEditor.IsSelected)) == true)
            OnPropertyChanged(nameof(IsSelected));
    }

    /// <summary>
    ///     Skips loading on this editor. Currently used by the readonly TraitDataEditor
    /// </summary>
    public void SkipLoad()
    {
        // The editor is marked loaded without OnLoadAsync, so change tracking starts at once.
        IsLoaded = true;
    }

    /// <summary>
    ///     Loads the TraitData by performing any necessary lookups
    /// </summary>
    /// <returns>Awaitable task</returns>
    public async Task LoadAsync()
    {
        // Reloading is allowed and only logged.
        if (IsLoaded) Logger.LogDebug("Trait data {name} was already loaded previously", Trait.Name);
        try
        {
            await OnLoadAsync().ConfigureAwait(false);
        }
        finally
        {
            // The editor counts as loaded even when OnLoadAsync throws. The exception still
            // propagates to the caller.
            IsLoaded = true;
        }
    }

    /// <summary>
    ///     Called when the TraitData is loaded
    /// </summary>
    /// <returns>Awaitable task</returns>
    protected virtual Task OnLoadAsync()
    {
        if (IsLoaded) Logger.LogDebug("Reloading {Name}", Trait.Name);

        IsLoaded = true;
        // Load resets change tracking, so edits are counted from this point.
        HasChangesAfterLoad = false;
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Gets the custom display value or null if no custom display value is available
    /// </summary>
    protected virtual string? GetCustomDisplayValue()
    {
        return null;
    }

    /// <summary>
    ///     Invoked when the DisplayValue changes
    /// </summary>
    /// <param name="previous"></param>
    /// <param name="value"></param>
    protected virtual void OnDisplayValueChanged(string? previous, string? value)
    {
    }

    /// <summary>
    ///     Invoked when the back space key is pressed. Remove a character from the back of the value
    /// </summary>
    protected internal virtual bool OnBackSpace()
    {
        return OnBackSpace(this);
    }

    /// <summary>
    ///     Helper method to perform the back space operation on non derived types
    /// </summary>
    /// <param name="traitData"></param>
    protected static bool OnBackSpace(TraitDataEditor traitData)
    {
        string? next = null;
        // The last character is removed, so "123" becomes "12". An empty value leaves next null,
        // which clears the numeric value below.
        if (!string.IsNullOrEmpty(traitData.DisplayValue))
            next = traitData.DisplayValue =
                traitData.DisplayValue[..^1];

        switch (traitData)
        {
            case RatingTraitDataEditor rating:
                // Parsed text updates the typed value, and unparseable or empty text sets it to
                // null.
                if (int.TryParse(next, out var intValue))
                    rating.Value = intValue;
                else
                    rating.Value = null;
                break;
            case NumberTraitDataEditor number:
                if (int.TryParse(next, out var numberValue))
                    number.Value = numberValue;
                else
                    number.Value = null;
                break;
            case DecimalTraitDataEditor decimalValue:
                if (DecimalInput.TryParse(next, out var parsed))
                    decimalValue.Value = parsed;
                else
                    decimalValue.Value = null;
                break;
            default:
                traitData.DisplayValue = next;
                break;
        }

        return true;
    }

    /// <summary>
    ///     Invoked when the delete key is triggered. Clears the current value
    /// </summary>
    protected virtual async Task<bool> OnDeleteKey()
    {
        switch (this)
        {
            case RatingTraitDataEditor rating:
                rating.Value = null;
                break;
            case NumberTraitDataEditor number:
                number.Value = null;
                break;
            case DecimalTraitDataEditor decimalData:
                decimalData.Value = null;
                break;
            // A link with a selected record clears through ClearSelected. Without one, the
            // selection is simply set to null.
            case LinkTraitDataEditor link when link.SelectedRecord is not null:
                await link.ClearSelected();
                break;
            case LinkTraitDataEditor link:
                link.SelectedRecord = null;
                break;
            case DateTimeTraitDataEditor dateData:
                dateData.SetValue(null, false);
                break;
            case PickListTraitDataEditor pickList:
                // With a selection, only that item is deselected. Without one, every item is
                // deselected. The value is then marked for delete before the selection is dropped.
                if (pickList.SelectedValue is not null) pickList.SelectedValue.IsSelected = false;
                else
                    foreach (var item in pickList.Values)
                        item.IsSelected = false;

                pickList.MarkForDelete();
                pickList.SelectedValue = null;
                break;
            case MultiSelectArrayEditor multiSelect:
                if (multiSelect.SelectableValues is not null)
                    foreach (var val in multiSelect.SelectableValues)
                        val.IsChecked = false;
                break;
            case GeoPointTraitDataEditor geoPoint:
                geoPoint.Position = null;
                break;
            // A line with two or more points needs confirmation, and ConfirmClearLine does the
            // clearing. Returning here leaves the skip flag untouched. A line with one point or
            // none is cleared directly.
            case GeoLineTraitDataEditor line when line.Points?.Length > 1:
                await UserNotification.ShowWarning(
                        StringResources.GeoLine_ClearConfirm,
                        StringResources.GeoLine_ClearTitle,
                        NotificationAction.ForAction(ConfirmClearLine, StringResources.GeoLine_ClearAction,
                            true),
                        NotificationAction.NoOp(StringResources.Cancel));
                return true;
            case GeoLineTraitDataEditor line:
                line.Points = null;
                break;
            // Polygons follow the same rule as lines. Two or more points need confirmation through
            // ConfirmClearPolygon, and returning early leaves the skip flag as it was.
            case GeoPolygonTraitDataEditor polygon when polygon.Points?.Length > 1:
                await UserNotification.ShowWarning(
                        StringResources.GeoPolygon_ClearConfirm,
                        StringResources.GeoPolygon_ClearTitle,
                        NotificationAction.ForAction(ConfirmClearPolygon, StringResources.GeoPolygon_ClearAction,
                            true),
                        NotificationAction.NoOp(StringResources.Cancel));
                return true;
            case GeoPolygonTraitDataEditor polygon:
                polygon.Points = null;
                break;
            // Array items remove themselves only when the remove command allows it.
            case ITraitDataArrayItemEditor itemEditor:
                if (itemEditor.RemoveItemCommand.CanExecute(null))
                    itemEditor.RemoveItemCommand.Execute(null);
                break;
            default:
                // The warning is logged only when a value was actually lost.
                if (DisplayValue is not null)
                    Logger.LogWarning("Delete key was not handled by concrete implementation of the trait data view model");
                DisplayValue = null;
                break;
        }

        // Every other clear path also removes the skip flag, so a cleared field counts as
        // unanswered rather than skipped.
        if (TraitData?.IsSkipped == true) TraitData.IsSkipped = false;

        return true;
    }


    /// <summary>
    ///     Performs confirmed clear of polygon
    /// </summary>
    private void ConfirmClearPolygon()
    {
        if (this is GeoPolygonTraitDataEditor polygon) polygon.Points = null;
    }

    /// <summary>
    ///     Performs confirmed clear of line
    /// </summary>
    private void ConfirmClearLine()
    {
        if (this is GeoLineTraitDataEditor line) line.Points = null;
    }

    /// <summary>
    ///     Moves to the next editable input in the array
    /// </summary>
    /// <returns>Awaitable task</returns>
    protected virtual async Task GoNext()
    {
        // While this flag is false, GoNext returns before PreviewGoNext is raised. It starts out
        // true.
        if (!_shouldGoNext)
        {
            Logger.LogDebug("Go Next disabled because conditional logic is being executed");
            return;
        }

        var eventArgs = new HandledEventArgs();
        PreviewGoNext?.Invoke(this, eventArgs);
        // Handlers may attach a HandlingTask. It is awaited before Handled is read, so an
        // asynchronous handler can still set Handled.
        if (eventArgs.HandlingTask is { } handlingTask) await handlingTask;

        if (eventArgs.Handled)
        {
            Logger.LogDebug("Go Next handled externally");
            return;
        }

        if (Parent.NextCommand is null)
        {
            Logger.LogDebug("No parent to advance next on " + Trait?.Name);
            return;
        }

        // The preview event is still raised for an editor that is not loaded, but the parent is
        // never advanced until loading has finished.
        if (!IsLoaded)
        {
            Logger.LogDebug("Preventing GoNext because TraitData has not been loaded");
            return;
        }

        await Parent.NextCommand.ExecuteAsync();
    }

    /// <inheritdoc />
    public virtual async Task<bool> OnAdvanceInput(string? inputKey)
    {
        if (NextCommand is not null)
        {
            await NextCommand.ExecuteAsync().ConfigureAwait(false);
            return true;
        }

        return false;
    }

    /// <inheritdoc />
    public virtual bool OnMovePrevious(string type)
    {
        if (IsMultiline)
            // If the input is multiline, defer to standard edit operations
            return false;
        if (PreviousCommand is not null)
        {
            PreviousCommand.Execute(null);
            return true;
        }

        return false;
    }

    /// <summary>
    ///     Ensures this item is selected and raises the events necessary for value changed handling
    /// </summary>
    /// <returns>A task to signal this method has completed</returns>
    protected internal virtual Task OnSelected()
    {
        // Selected is raised only when the parent is already selected.
        if (IsSelected)
        {
            Selected?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            Logger.LogWarning("{name} was not previously selected when OnSelected was invoked",
                TraitName);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    ///     Raised when this TraitDataEditor is selected, by definition it has received focus. If the editor already has
    ///     focus, the event will not be invoked a second time
    /// </summary>
    public event EventHandler? Selected;

    /// <summary>
    ///     Returns true when all required fields have completed their checks and data is valid for a value.
    /// </summary>
    /// <param name="reason">Reason that the value cannot be saved</param>
    public virtual bool CanSave(out string? reason)
    {
        // A required field without a value fails, except for Link traits whose ValueType is 2.
        if (Parent.Required && !HasValue)
            if (Trait.DataType != DataType.Link
                || Trait.ValueType != 2)
            {
                reason = string.Format(StringResources.Validation_FieldRequiredFormat, TraitName);
                return false;
            }

        // An invalid value blocks saving even when the field is optional and has a value.
        if (!IsValid)
        {
            reason = string.Format(StringResources.Validation_FieldInvalidFormat, TraitName, DisplayValue);
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    ///     When overridden, invoked after the editor has performed a delete soft save and has queried the record for it's
    ///     delete state
    /// </summary>
    /// <returns>Task to signal when the method has completed</returns>
    protected internal virtual Task OnDeleteSoftSave()
    {
        return Task.FromResult(false);
    }

    /// <summary>
    ///     Indicates if the Trait data meets the criteria provided by the <see cref="TraitFilter" />
    /// </summary>
    /// <param name="filter"></param>
    /// <returns>
    ///     True if the filter criteria were met, false if the critera were not met, or null if the condition could not be
    ///     evaluated
    /// </returns>
    public virtual bool? EvaluateCondition(TraitFilter filter)
    {
        var eval = InternalEvaluateCondition(filter);

        // A base comparison that cannot be evaluated makes the whole filter unevaluable, whatever
        // the nested filters hold.
        if (eval is null) return null;

        if (filter.NestedFilters is null) return eval;

        // Short-circuit: under AND, a false base result is final, so the nested filters are never
        // evaluated.
        if (filter.NestedLogic == LogicOperator.And && eval == false) return false;

        // Under OR, a true base result is final without evaluating the nested filters.
        if (filter.NestedLogic == LogicOperator.Or && eval == true) return true;

        foreach (var nested in filter.NestedFilters)
        {
            // A nested filter that returns null decides nothing, and the loop moves on to the next
            // one.
            var nestedTest = EvaluateCondition(nested);
            // Nested results combine with NestedLogic, or with ChainLogic when NestedLogic is
            // null. Any other operator throws. The early exits above apply only when NestedLogic
            // is set explicitly.
            switch (filter.NestedLogic ?? filter.ChainLogic)
            {
                case LogicOperator.Or:
                    if (nestedTest == true) return true;

                    break;
                case LogicOperator.And:
                    if (nestedTest == false) return false;

                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // No nested filter decided the outcome, so the base result stands. For AND with a true
        // base and nested results true or null, this returns true. For OR with a false base and
        // all nested results false, it returns false.
        return eval;
    }

    /// <summary>
    ///     Performs the evaluation of the filter without the nested filters
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    protected virtual bool? InternalEvaluateCondition(TraitFilter filter)
    {
        double value;
        double compareValue;

        switch (filter.Comparison)
        {
            case Comparison.Equal:
                var displayValues = DisplayValues;
                // With several values, any exact match is enough, compared case-insensitively.
                // Otherwise the main DisplayValue is compared, and a null display equals a null
                // compare value.
                if (displayValues?.Count > 1)
                {
                    var displayVals = displayValues.ToArray();

                    foreach (var dv in displayVals)
                    {
                        var isEqual = dv.DisplayValue?.ToLower() == filter.GetCompareValue()?.ToString().ToLower();
                        if (isEqual) return true;
                    }
                }

                return DisplayValue?.ToLower() == filter.GetCompareValue()?.ToString().ToLower();
            case Comparison.GreaterThan:
                if (string.IsNullOrEmpty(DisplayValue)) return false;
                value = Convert.ToDouble(DisplayValue);
                compareValue = Convert.ToDouble(filter.GetCompareValue());
                return value > compareValue;
            case Comparison.LessThan:
                if (string.IsNullOrEmpty(DisplayValue)) return false;
                value = Convert.ToDouble(DisplayValue);
                compareValue = Convert.ToDouble(filter.GetCompareValue());
                return value < compareValue;
            case Comparison.GreaterThanOrEqual:
                if (string.IsNullOrEmpty(DisplayValue)) return false;
                value = Convert.ToDouble(DisplayValue);
                compareValue = Convert.ToDouble(filter.GetCompareValue());
                return value >= compareValue;
            case Comparison.LessThanOrEqual:
                if (string.IsNullOrEmpty(DisplayValue)) return false;
                value = Convert.ToDouble(DisplayValue);
                compareValue = Convert.ToDouble(filter.GetCompareValue());
                return value <= compareValue;
            case Comparison.Contains:
                var displayValue = DisplayValues;
                // With several values, only exact matches are checked. The main DisplayValue is
                // then tested for a case-insensitive substring.
                if (displayValue?.Count > 1)
                {
                    var displayVals = displayValue.ToArray();

                    foreach (var dv in displayVals)
                    {
                        var isEqual = dv.DisplayValue?.ToLower() == filter.GetCompareValue()?.ToString().ToLower();
                        if (isEqual) return true;
                    }
                }

                var compare = filter.GetCompareValue()?.ToString().ToLower();

                // A missing compare value is logged and shown to the user, and counts as not
                // containing.
                if (compare is null)
                {
                    Logger.LogError("Failed to evaluate if {TraitName} '{DisplayValue}' contains {Compare}", TraitName,
                        DisplayValue, filter.GetCompareValue()!);
                    _ = ToastNotification.ShowError(StringResources.ConditionalLogic_EvaluationFailed);
                    return false;
                }

                return DisplayValue?.ToLower().Contains(compare) ?? false;
            case Comparison.DoesNotContain:
                var dispValue = DisplayValues;
                // Any exact match among several values means the value is contained, so the result
                // is false.
                if (dispValue?.Count > 1)
                {
                    var displayVals = dispValue.ToArray();

                    foreach (var dv in displayVals)
                    {
                        var isEqual = dv.DisplayValue?.ToLower() == filter.GetCompareValue()?.ToString().ToLower();
                        if (isEqual) return false;
                    }
                }

                var compareVal = filter.GetCompareValue();
                if (compareVal is null)
                {
                    Logger.LogError("Failed to get compare value for does not contains comparison");
                    _ = ToastNotification.ShowError(StringResources.ConditionalLogic_EvaluationFailed);
                    return false;
                }

                // A null DisplayValue counts as not containing the compare value.
                return DisplayValue?.Contains(compareVal.ToString()!) != true;
            case Comparison.IsNotNullOrEmpty:
                // Whitespace-only text counts as no value.
                return !string.IsNullOrWhiteSpace(DisplayValue);
            case Comparison.IsNullOrEmpty:
                return string.IsNullOrWhiteSpace(DisplayValue);
            case Comparison.NotEqual:
                return DisplayValue?.ToLower() != filter.GetCompareValue()?.ToString();
            case Comparison.Between:
                // The base editor supports Between only through a derived override.
                throw new NotSupportedException("Default between comparison is not supported");
            default:
                // Unknown comparisons make EvaluateCondition return null.
                return null;
        }
    }

    /// <summary>
    ///     Used to execute the Set Value actions from conditional logic on this editor. This will be scheduled on the main
    ///     thread.
    /// </summary>
    /// <param name="conditionExecutor">Current condition executor</param>
    /// <param name="setValue">Value to set from condition. Remove from Once list if setting for once.</param>
    protected internal virtual async Task ExecuteConditionalSetValueAction(
        EditorConditionalLogicExecutor conditionExecutor,
        object? setValue)
    {
        if (setValue is DisplayValue defaultTextValue)
        {
            // Assigning through the property makes the normal change handling and change tracking
            // run.
            DisplayValue = defaultTextValue.Value; // Use the texts own property change event

            if (conditionExecutor.Set.IsSettingOnce) conditionExecutor.Set.Once.Remove(defaultTextValue);
            else if (conditionExecutor.Set.IsSettingAlways) conditionExecutor.Set.Always[0] = SkipValue.Instance;
        }
        else if (setValue is SkipValue)
        {
            await ExecuteSkip();
        }

        return;

        async Task ExecuteSkip()
        {
            // Clearing first makes Skip see an empty value, because Skip only writes the skip
            // marker over an empty DisplayValue.
            DisplayValue = null;
            await Skip();

            // A Once entry is removed after use so the skip applies a single time. An Always list
            // has its first slot set to the skip value.
            if (conditionExecutor.Set.IsSettingOnce) conditionExecutor.Set.Once.Remove(SkipValue.Instance);
            else if (conditionExecutor.Set.IsSettingAlways) conditionExecutor.Set.Always[0] = SkipValue.Instance;
        }
    }

    /// <summary>
    ///     Performs any commit processes needed to save the value
    /// </summary>
    public abstract Task Commit();

    /// <summary>
    ///     Gets the raw value of the data editor
    /// </summary>
    /// <returns></returns>
    public abstract object? GetRawValue();

    /// <summary>
    ///     Used to commit edit final data to the record value. This method should throw if the conversion fails.
    /// </summary>
    protected internal abstract bool CommitToTraitData();

    /// <summary>
    ///     For the given trait data <see cref="TraitData" />, signals if any changes have been made which are unsaved.
    /// </summary>
    /// <returns>True if there is unsaved changes</returns>
    public bool HasUnsavedValue()
    {
        // The value is unsaved when the shown text differs from the stored text, or when a present
        // value has changes in the trait data.
        if (TraitData.DisplayText != DisplayValue) return true;
        return HasValue && TraitData.GetHasChanges();
    }

    /// <summary>
    ///     Raises the <see cref="CommittedToRecord" /> event
    /// </summary>
    /// <returns></returns>
    protected virtual async Task RaiseCommittedToRecord()
    {
        await CommittedToRecord.InvokeAsync(this, null);
    }

    /// <summary>
    ///     Gets a value indicating if this TraitDataEditor has a value
    /// </summary>
    public abstract bool HasValue { get; }

    ILogger ITraitDataRenderer.Logger => Logger;
    /// <summary>
    /// Record data is rebuilt by GetRecordData on every access through the interface.
    /// </summary>
    RecordData ITraitDataRenderer.RecordData => GetRecordData();
    IRecord ITraitDataRenderer.Record => Record;
    ITraitData ITraitDataRenderer.TraitData => TraitData;
}
