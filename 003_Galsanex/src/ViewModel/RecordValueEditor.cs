using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel;

/// <summary>
/// Standard implementation of a form field, containing a trait. 
/// </summary>
public partial class RecordValueEditor : MenuItem<RecordTypeTrait>, IRecordValueEditor, IRecordTypeTab
{
    private bool _required;
    private TraitDataEditor _traitData;
    /// <summary>
    /// Determines if this form field is conditionally showing. 
    /// </summary>
    private bool _isShowing;

    public RecordValueEditor(RecordTypeTrait recordTypeTrait, MutableRecord record, IProjectStorage storage,
        IAppSettings appSettings, ILogger logger, IRecordEditor recordEditor = null)
        : base(null, recordTypeTrait, recordTypeTrait.MetaData?.NameOverride ?? recordTypeTrait.Trait?.Name)
    {
        Record = record;
        Storage = storage;
        AppSettings = appSettings;
        Logger = logger;
        RecordEditor = recordEditor;
        _isShowing = true;
        LoadRecordTypeTrait();
        RecordTypeTrait.Updated += OnRecordTypeTraitUpdated;
    }

    /// <summary>Short name of the field; the field name when the trait has none.</summary>
    public string Abbreviation => Trait?.MetaData?.Abbreviation ?? Text;

    public bool ShowDescription => !string.IsNullOrWhiteSpace(Description);

    public string FieldDescription => Description;

    public RecordType RecordType => RecordTypeTrait.RecordType;
    public IAppSettings AppSettings { get; }

    public AppIcon TraitIcon
    {
        get => Icon;
        set
        {
            Icon = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Position among visible fields only, so hidden fields do not break the alternating stripes;
    /// the second, fourth, and later visible fields get the alternate background. This is false
    /// when there is no record editor or the field is not visible.
    /// </summary>
    public bool AlternateBackground => RecordEditor?.RecordTraits?.Where(t => t.IsVisible).ToList().IndexOf(this) % 2 == 1;

    /// <summary>
    /// Flags that this field should be showing. This is determined by the FieldRequirement(s) for this field.
    /// </summary>
    public bool IsShowing
    {
        // A field shows only when its requirement allows it and it is visible at all.
        get => _isShowing && IsVisible;
        set
        {
            if (SetProperty(ref _isShowing, value))
            {
                OnPropertyChanged(nameof(IsConditionallyHidden));
            }
        }
    }

    /// <summary>
    /// Shortcut to flag this field as hidden - not showing but is otherwise visible. Contradicts
    /// IsShowing, which flags a field as always visible. 
    /// </summary>
    public bool IsConditionallyHidden => !_isShowing && IsVisible;
    public IRecordEditor RecordEditor { get; }
    public string TabBarColor => (RecordEditor as EditRecordViewModel)?.Color;
    public Trait Trait => RecordTypeTrait.Trait;

    /// <summary>
    /// Determines if this form field is required. 
    /// </summary>
    public bool Required
    {
        get => _required;
        set => SetProperty(ref _required, value);
    }

    /// <summary>
    /// UI for the trait data - may be null before LoadProperties()
    /// </summary>
    public TraitDataEditor TraitData
    {
        get => _traitData;
        private set => SetProperty(ref _traitData, value);
    }

    /// <summary>
    /// In the RTE screen, this is temporary storage as the RTE screen has no data attached
    /// </summary>
    public IProjectStorage Storage { get; }

    public RecordTypeTrait RecordTypeTrait => Key;
    public MutableRecord Record { get; }
    /// <summary>
    /// While loading, navigation is swallowed by a command that only logs, so the user cannot leave
    /// a field whose editor is half built. A new command is created on every read.
    /// </summary>
    public ICommand NextCommand => IsLoading ? new RelayCommand(PreventNav) : RecordEditor?.NextCommand;
    public ICommand PreviousCommand => IsLoading ? new RelayCommand(PreventNav) : RecordEditor?.PreviousCommand;

    public bool IsLoading { get; private set; }

    public virtual bool SupportsDataEntry => true;

    public bool LoadDisplayTextOnly { get; set; }

    public IAppServiceContainer Services => RecordEditor.App.Ioc;

    public IApplication App => RecordEditor?.App ?? Storage.App;

    public override bool IsSelected
    {
        get => base.IsSelected;
        set
        {
            if (base.IsSelected != value)
            {
                // Dropping focus on deselect keeps a hidden field's editor from still claiming
                // input focus.
                if (!value)
                {
                    if (TraitData != null && TraitData.IsFocused)
                    {
                        TraitData.IsFocused = false;
                    }
                }
                if (value)
                {
                    // Only start a selection when the editor is not already on this field and the
                    // field is one of its visible form fields, so a selection made by the record
                    // editor does not trigger another request back to it.
                    if (RecordEditor?.Selected != this && RecordEditor != null && RecordEditor.VisibleFormFields.Contains(this))
                    {
                        // Selection runs without being awaited, so base.IsSelected is set below
                        // before the record editor has finished selecting this field; failures are
                        // logged rather than thrown from the setter.
                        Select().SafeFireAndForget(Logger);
                    }
                }
                base.IsSelected = value;
                OnPropertyChanged(nameof(Abbreviation));
            }
        }
    }

    /// <summary>
    /// Sets <see cref="MenuItem{T}.IsSelected"/> to true on this instance. 
    /// </summary>
    /// <returns>A task object that completes when this instance has been sucessfully selected</returns>
    protected override async Task Select()
    {
        if (RecordEditor != null)
        {
            await RecordEditor.Select(this);
            if (!IsSelected)
            {
                Logger.LogWarning("Field '{text}' was not selected after request", Text);
            }
        }
    }

    private void PreventNav()
    {
        Logger.LogDebug("Navigation is being prevented while view models are loading");
    }

    /// <summary>
    /// Load the appropriate Property Editor
    /// </summary>
    /// <param name="existing">If a <paramref name="existing"/> value is provided, the editor initializes with the value of <paramref name="existing"/> as the <see cref="TraitString.DisplayText">DisplayText</see></param>
    /// <returns></returns>
    public async Task Load(TraitDataBase existing = null)
    {
        // Set the icon before loading so the field has one even if the editor fails to load; the
        // editor's own icon replaces it afterwards.
        TraitIcon = RecordTypeTrait.GetIcon() ?? Trait?.GetIcon() ?? default;
        // IsLoading raises no change notification, so bindings see it only when they next read
        // NextCommand or PreviousCommand.
        IsLoading = true;
        try
        {
            LoadRecordTypeTrait();
            await LoadTraitDataEditor(existing);
        }
        finally
        {
            // Cleared in finally so a failed load never leaves navigation blocked.
            IsLoading = false;
        }
    }

    /// <summary>
    /// If a property change occurs that could cause the underlying 
    /// </summary>
    /// <returns>A task that completes when the reload is complete</returns>
    public async Task Reload()
    {
        LoadRecordTypeTrait();
        // Assumes Load has already run; TraitData is null before that.
        await TraitData.LoadAsync();
    }

    private async Task LoadTraitDataEditor(TraitDataBase existing)
    {
        TraitDataEditor traitDataEditor = TraitDataEditor.Create(this, existing);
        await SetTraitDataViewModel(traitDataEditor);
        // AppIcon.None means the editor has no icon of its own, so the icon from the record type
        // trait or trait is kept.
        if (TraitData != null && TraitData.TraitIcon != AppIcon.None)
        {
            TraitIcon = TraitData.TraitIcon;
            Color = TraitData.TraitIconColor;
        }
    }

    private async Task SetTraitDataViewModel(TraitDataEditor traitData)
    {
        Stopwatch sw = Stopwatch.StartNew();
        var old = TraitData;
        // Unsubscribe the old editor before replacing it so it can no longer raise change events
        // on this field.
        UnsubscribeTraitData(old);
        TraitData = traitData;
        if (!TraitData.IsLoaded)
        {
            await TraitData.LoadAsync();
        }
        else
        {
            Logger.LogDebug($"Traitdata {traitData.TraitName} was already loaded previously");
        }

        // Subscribe only after loading, so changes raised during the load are not forwarded.
        TraitData.PropertyChanged += OnTraitDataPropertyChanged;
        if (sw.ElapsedMilliseconds > 10)
        {
            Logger.LogDebug($"Loaded {Text} after {sw.ElapsedMilliseconds} ms");
        }
    }

    private void OnTraitDataPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only DisplayValue changes are passed on, as a change of TraitData, so bindings reading
        // through TraitData refresh.
        if (e.PropertyName.Equals(nameof(TraitData.DisplayValue)))
        {
            OnPropertyChanged(nameof(TraitData));
        }
    }

    /// <summary>
    /// Attempts to save the edited value into the <see cref="Record"/>'s value for the <see cref="RecordTypeTrait"/>
    /// </summary>
    /// <returns>A task that completes when the value has been committed or the error has been shown</returns>
    public async Task Commit()
    {
        if (TraitData != null)
        {
            await TraitData.Commit();
        }
        else
        {
            Logger.LogError("Trait data was not loaded when save was called");
            // With no editor there is nothing to commit; the user is told the save failed for this
            // trait instead of an exception being thrown.
            await ToastNotification.ShowError(string.Format(StringResources.RecordValueEditor_ErrorSaving,
                RecordTypeTrait?.Trait.Name));
        }
    }

    public bool CanSave(out string reason)
    {
        // A null editor means Load has not finished, so saving is refused with a still-loading
        // reason.
        if (TraitData == null)
        {
            reason = StringResources.RecordValueEditor_FormStillLoading;
            return false;
        }
        return TraitData.CanSave(out reason);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            // Unsubscribe before disposing the editor so no event reaches a field that is being
            // torn down.
            UnsubscribeTraitData(TraitData);
            TraitData?.Dispose();
            RecordTypeTrait.Updated -= OnRecordTypeTraitUpdated;
        }
    }

    /// <summary>
    /// Takes the name, description and required flag of the form field, where the record type
    /// trait's own values win over the trait's.
    /// </summary>
    private void LoadRecordTypeTrait()
    {
        Text = RecordTypeTrait.MetaData?.NameOverride ?? Trait?.Name;
        Description = RecordTypeTrait.MetaData?.DescriptionOverride ?? Trait?.Description;
        Required = RecordTypeTrait.Required;
        OnPropertyChanged(nameof(ShowDescription));
        OnPropertyChanged(nameof(FieldDescription));
    }

    private void OnRecordTypeTraitUpdated(object sender, EventArgs e)
    {
        LoadRecordTypeTrait();
        OnPropertyChanged(nameof(RecordTypeTrait));
    }

    private void UnsubscribeTraitData(TraitDataEditor traitData)
    {
        if (traitData != null)
        {
            traitData.PropertyChanged -= OnTraitDataPropertyChanged;
        }
    }

    ILogger IRecordValueEditor.Logger => Logger;

    /// <summary>
    /// The field's value: the entries of a collection editor as a <see cref="MutableDataCollection"/>,
    /// otherwise the editor's raw value. Setting a collection replaces the entries of a collection
    /// editor; other values are not written.
    /// </summary>
    public object? Value
    {
        get => TraitData is CollectionTraitDataEditor collectionEditor
            ? new MutableDataCollection(collectionEditor.ArrayValues)
            : TraitData?.GetRawValue();
        set
        {
            if (value is MutableDataCollection values && TraitData is CollectionTraitDataEditor collectionEditor)
            {
                collectionEditor.SetValues(values).SafeFireAndForget(Logger);
            }
        }
    }

    /// <summary>
    /// Raises the change notifications of <see cref="TraitData"/> for callers that changed the
    /// value behind it.
    /// </summary>
    public PropertyChangeNotifier TraitDataProperty => new(OnPropertyChanged, OnPropertyChanging, nameof(TraitData));

    /// <summary>
    /// Shown among the form's fields at the current place: the field is showing and is not a
    /// subsection, which is shown as a tab instead.
    /// </summary>
    public bool ShowAtPath => IsShowing && !EditRecordViewModel.IsSubsection(this);

    /// <summary>
    /// True while the field's editor has input focus.
    /// </summary>
    public bool IsFocused => TraitData?.IsFocused == true;

    /// <summary>
    /// Position of the field on the form, from the record type trait's sort order; fields without
    /// one go last.
    /// </summary>
    public int Order => RecordTypeTrait.SortOrder ?? int.MaxValue;

    /// <summary>
    /// The form screen the field was placed on when the form was loaded.
    /// </summary>
    public EditRecordViewModel? Parent { get; set; }

    /// <summary>
    /// Raises the changes of the properties the field's view shows, after its value was filled
    /// from outside the editor.
    /// </summary>
    public void RefreshViewProperties()
    {
        OnPropertyChanged(nameof(TraitData));
        OnPropertyChanged(nameof(IsShowing));
        OnPropertyChanged(nameof(IsConditionallyHidden));
        OnPropertyChanged(nameof(AlternateBackground));
    }
}
