using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Model;
using Galsanex.Data;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public class RelationshipFieldOptionsViewModel : EditControlViewModel
{
    #region fields

    private bool _completesTask;
    private bool _existingOnly;
    private bool _newOnly;
    private bool _readOnlyWhenPrePopulated;
    private bool _showTaskOptions;
    private bool _hasChanges;
    private readonly RelationshipMetaData? _originalData;

    #endregion fields

    #region constructors

    /// <summary>
    /// Initialize a new instance of the <see cref="RelationshipFieldOptionsViewModel" /> class.
    /// </summary>
    /// <param name="trait" cref="ITraitConfiguration">The trait configuration view model that manages this data view model.</param>
    public RelationshipFieldOptionsViewModel(ITraitConfiguration trait)
        : base(trait, StringResources.RelationshipFieldOptions_Options)
    {
        // Metadata may be missing at any level; every option then starts as false.
        var metaData = trait.RecordTypeTrait.MetaData?.RelationshipMetaData;

        _newOnly = metaData?.NewRecordsOnly == true;
        _existingOnly = metaData?.ExistingRecordsOnly == true;
        _readOnlyWhenPrePopulated = metaData?.IsReadOnlyWhenPrePopulated == true;
        _completesTask = metaData?.CompletesTask == true;
        _showTaskOptions = _newOnly && IsTaskForm;
        // The loaded metadata is kept so that HasChanges compares against what was loaded, not
        // against the last edit.
        _originalData = metaData;
    }

    #endregion constructors

    #region properties
    /// <summary>
    /// Gets or sets a value indicating whether the relationship will be the task item.
    /// </summary>
    /// <remarks>
    /// Requires the relationship to be new only and the related record must be a task form.
    /// </remarks>
    public bool CompletesTask
    {
        get => _completesTask;
        set
        {
            if (SetProperty(ref _completesTask, value))
            {
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether the related record type is a task form.
    /// </summary>
    public bool IsTaskForm => RecordTypeTrait.RecordType.IsTask;

    /// <summary>
    /// Gets or sets a value indicating whether to show the task options button.
    /// </summary>
    /// <remarks>
    /// Only enabled when the relationship is for new records only.
    /// </remarks>
    public bool ShowTaskOptions 
    { 
        get => _showTaskOptions; 
        set => SetProperty(ref _showTaskOptions, value); 
    }

    /// <summary>
    /// Gets or sets a value indicating whether to create only new records.
    /// </summary>
    public bool NewOnly
    {
        get => _newOnly;
        set
        {
            // Turning one mode on clears the other, so NewOnly and ExistingOnly are never both
            // true after a setter returns.
            if (SetProperty(ref _newOnly, value))
            {
                if (value && ExistingOnly)
                {
                    ExistingOnly = false;
                }

                // Invalidate runs only when the value actually changed, which also keeps the two
                // setters from looping into each other.
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to select only existing records.
    /// </summary>
    public bool ExistingOnly
    {
        get => _existingOnly;
        set
        {
            if (SetProperty(ref _existingOnly, value))
            {
                if (value && NewOnly)
                {
                    NewOnly = false;
                }
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to make the relationship readonly when the record is pre populated from the trait.
    /// </summary>
    public bool ReadOnlyWhenPrePopulated
    {
        get => _readOnlyWhenPrePopulated;
        set
        {
            if (SetProperty(ref _readOnlyWhenPrePopulated, value))
            {
                Invalidate();
            }
        }
    }

    private void Invalidate()
    {
        // Task options appear only for new-only links to task forms.
        ShowTaskOptions = NewOnly && IsTaskForm;

        // This branch is unreachable through the setters, which clear the opposite flag, but it
        // still guards a state where both flags are set.
        if (ExistingOnly && NewOnly)
        {
            IsValid = false;
            ErrorMessage = StringResources.RelationshipFieldOptions_NewAndExistingConflict;
        }
        else
        {
            IsValid = true;
            ErrorMessage = default;
        }

        var priorChanges = _hasChanges;
        // The stored flags are nullable, so a null original differs from false: when the metadata
        // has no value, a false option still counts as a change.
        _hasChanges = NewOnly != _originalData?.NewRecordsOnly
                      || ExistingOnly != _originalData?.ExistingRecordsOnly
                      || ReadOnlyWhenPrePopulated != _originalData?.IsReadOnlyWhenPrePopulated
                      || CompletesTask != _originalData?.CompletesTask;

        // HasChanges is raised only when it flips, not on every option edit.
        if (_hasChanges != priorChanges)
        {
            OnPropertyChanged(nameof(HasChanges));
        }
    }

    public override bool HasChanges => _hasChanges;

    public override async Task CommitChanges()
    {
        var meta = RecordTypeTrait.MetaData?.RelationshipMetaData ?? new RelationshipMetaData();
        // New metadata is written only when some option is on or was stored before; all-false
        // options with no stored values leave the record type metadata untouched.
        if (ExistingOnly || NewOnly || ReadOnlyWhenPrePopulated || CompletesTask
            || meta.ExistingRecordsOnly.HasValue
            || meta.NewRecordsOnly.HasValue
            || meta.CompletesTask.HasValue
            || meta.IsReadOnlyWhenPrePopulated.HasValue)
        {
            meta = new RelationshipMetaData
            {
                ExistingRecordsOnly = ExistingOnly,
                IsReadOnlyWhenPrePopulated = ReadOnlyWhenPrePopulated,
                NewRecordsOnly = NewOnly,
                CompletesTask = CompletesTask,
            };

            // The metadata is replaced with a record copy, keeping its other settings.
            RecordTypeTrait.MetaData = (RecordTypeTrait.MetaData ?? new RecordTypeTraitMetaData()) with { RelationshipMetaData = meta };
        }

        var mode = await DetermineEditMode(false);
        // For all forms the options move to the shared trait and are removed from the record type,
        // so the shared value is not hidden by a per-form copy.
        if (mode == TraitEditMode.ApplyToAllForms)
        {
            Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with { RelationshipMetaData = meta };

            // now remove the relationship data from the recordtype one
            if (RecordTypeTrait.MetaData?.RelationshipMetaData is not null)
            {
                RecordTypeTrait.MetaData = RecordTypeTrait.MetaData with { RelationshipMetaData = null };
            }
        }
    }

    #endregion properties
}
