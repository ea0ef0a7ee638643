/*
 * Edits a trait's date options by keeping an immutable working copy next to a snapshot of the
 * original. Each property setter replaces the working copy through a record `with` copy and raises
 * its change notice, and HasChanges compares the two records. The constructor takes the date
 * metadata from the record-type trait. If there is none, it creates an empty record and stores it
 * on the trait. CommitChanges first forces a default of Now for record dates, then writes either
 * to the shared trait or to the record-type trait, depending on the edit mode.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Properties;

namespace Galsanex.ViewModel.RecordTypeDesign;

public class DateTraitMetaDataOptionsControl : EditControlViewModel
{
    private readonly DateTraitMetaData _originalData;
    private DateTraitMetaData _dateData;

    public DateTraitMetaDataOptionsControl(ITraitConfiguration trait)
        : base(trait, "Date Options")
    {
        // Both fields start as the same instance, so HasChanges is false until a setter swaps in a
        // copy.
        _dateData = _originalData = trait.RecordTypeTrait.GetDateMetaData();

        if (_originalData == null)
        {
            _dateData = _originalData = new DateTraitMetaData();
            trait.Trait.MetaData ??= new TraitMetaData();
            trait.Trait.MetaData = trait.Trait.MetaData with { DateMetaData = _originalData };
        }

        AllowFuture ??= true;
    }

    public bool? AllowFuture
    {
        // Reads as true when unset. PreventPast, IsRecordDate and DisplayElapsed read as false
        // when unset.
        get => _dateData.AllowFutureDate ?? true;
        set
        {
            _dateData = _dateData with {AllowFutureDate = value};
            OnPropertyChanged(nameof(AllowFuture));
        }
    }

    public bool? PreventPast
    {
        get => _dateData.PreventPastDate ?? false;
        set
        {
            _dateData = _dateData with {PreventPastDate = value};
            OnPropertyChanged(nameof(PreventPast));
        }
    }

    public bool? IsRecordDate
    {
        get => _dateData.IsRecordDate ?? false;
        set
        {
            _dateData = _dateData with {IsRecordDate = value};
            OnPropertyChanged(nameof(IsRecordDate));
        }
    }

    /// <summary>
    /// Set of possible options for editing DefaultDateType
    /// </summary>
    public List<string> DefaultDateTypeOptions
    {
        get
        {
            var items = Enum.GetNames(typeof(DateTraitDefaultType)).ToList();
            // An empty first entry gives a "no default" choice. Selecting it fails the parse below
            // and stores null.
            return new List<string> {string.Empty}.Concat(items).ToList();
        }
    }
    
    public string? DefaultDateType
    {
        get => _dateData.DefaultDateType?.ToString();
        set
        {
            var date = _dateData with
            {
                DefaultDateType = Enum.TryParse(value, true, out DateTraitDefaultType dateType)
                    ? dateType
                    : null,
            };

            _dateData = date;

            OnPropertyChanged(nameof(DefaultDateType));
        }
    }
    
    public bool? DisplayElapsed
    {
        get => _dateData.DisplayAsTimeAgo ?? false;
        set
        {
            // This compares the stored nullable value, so setting false over a stored null still
            // counts as a change.
            if (_dateData.DisplayAsTimeAgo != value)
            {
                _dateData = _dateData with {DisplayAsTimeAgo = value};
                OnPropertyChanged(nameof(DisplayElapsed));
            }
        }
    }

    /// <summary>
    /// Record value equality lets a change that is set back to its original value clear HasChanges.
    /// </summary>
    public override bool HasChanges => !_dateData.Equals(_originalData);

    public override async Task CommitChanges()
    {
        //user might have changed IsRecordDate after setting default date type
        if (IsRecordDate == true &&
            Parent.RecordType?.IsTask != true)
        {
            // A null RecordType also counts as not a task here, so the default is forced in that
            // case too.
            _dateData = _dateData with {DefaultDateType = DateTraitDefaultType.Now};
        }
        
        var editMode = await DetermineEditMode(unshareIfRecordTypeTraitOnly: false);
        switch (editMode)
        {
            // Applying to all forms writes to the shared trait and clears any per-record-type date
            // override so the shared value takes effect.
            case TraitEditMode.ApplyToAllForms:
                Trait.MetaData ??= new TraitMetaData();
                Trait.MetaData = Trait.MetaData with {DateMetaData = _dateData};
                if (RecordTypeTrait.MetaData?.DateMetaData != null)
                    RecordTypeTrait.MetaData = RecordTypeTrait.MetaData with {DateMetaData = null};
                break;
            // Every other mode stores the options only on the record-type trait, creating its
            // metadata if needed.
            default:
                RecordTypeTrait.MetaData ??= new RecordTypeTraitMetaData();
                RecordTypeTrait.MetaData = RecordTypeTrait.MetaData with {DateMetaData = _dateData};
                break;
        }
    }
}
