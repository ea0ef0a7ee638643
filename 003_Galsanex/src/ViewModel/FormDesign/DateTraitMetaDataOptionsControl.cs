/*
 * Edits a trait's date options (future and past limits, record-date flag, default date type,
 * elapsed display) on an immutable DateTraitMetaData copy. HasChanges compares that copy with the
 * loaded one. On commit it is stored either on the shared trait or on the record-type trait,
 * depending on the chosen edit mode.
 */
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel.FormDesign
{
    public class DateTraitMetaDataOptionsControl : EditControlViewModel
    {
        /// <summary>
        /// _originalData is not replaced after construction. Each setter swaps _dateData for a
        /// with-copy, so value equality against _originalData tells whether anything was edited.
        /// </summary>
        private readonly DateTraitMetaData _originalData;
        private DateTraitMetaData _dateData;

        public DateTraitMetaDataOptionsControl(ITraitConfiguration trait) 
            : base(trait, "Date Options")
        {
            _dateData = _originalData = trait.RecordTypeTrait.GetDateMetaData();

            // With no stored date metadata, an empty record is created and attached to the trait's
            // metadata at once, so both fields start equal and HasChanges starts false.
            if (_originalData == null)
            {
                _dateData = _originalData = new DateTraitMetaData();
                trait.Trait.MetaData ??= new TraitMetaData();
                trait.Trait.MetaData = trait.Trait.MetaData with{ DateMetaData = _originalData };
            }

            AllowFuture ??= true;
        }

        #region ** Properties

        public bool? AllowFuture
        {
            get => _dateData.AllowFutureDate ?? true;
            set
            {
                _dateData = _dateData with { AllowFutureDate = value };
                RaisePropertyChanged();
            }
        }

        public bool? PreventPast
        {
            get => _dateData.PreventPastDate ?? false;
            set
            {
                _dateData = _dateData with { PreventPastDate = value };
                RaisePropertyChanged();
            }
        }

        public bool? IsRecordDate
        {
            get => _dateData.IsRecordDate ?? false;
            set
            {
                _dateData = _dateData with { IsRecordDate = value };
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The leading empty entry lets the user pick no default; the DefaultDateType setter turns
        /// it into null.
        /// </summary>
        public List<string>? DefaultDateTypeOptions =>
            new List<string>{string.Empty}
            .Concat(Enum.GetNames(typeof(DateTraitDefaultType)))
            .ToList();

        public string? DefaultDateType
        {
            get => _dateData.DefaultDateType?.ToString();
            set
            {
                // Any text that does not name a DateTraitDefaultType case-insensitively, including
                // the empty option, clears the default.
                _dateData = _dateData with
                {
                    DefaultDateType = Enum.TryParse(value, true, out DateTraitDefaultType type) ? type : null
                };
                RaisePropertyChanged();
            }
        }

        public bool? DisplayElapsed
        {
            get => _dateData.DisplayAsTimeAgo ?? false;
            set
            {
                if (_dateData.DisplayAsTimeAgo != value)
                {
                    _dateData = _dateData with { DisplayAsTimeAgo = value };
                    RaisePropertyChanged();
                }
            }
        }       
        #endregion ** Properties

        public override bool HasChanges => !_dateData.Equals(_originalData);

        public override async Task CommitChanges()
        {
            // Is record date
            if (IsRecordDate == true)
            {
                // is the record type a task
                // if not, the default to date is current date
                if (Parent.RecordType?.IsTask != true)
                    _dateData = _dateData with { DefaultDateType = DateTraitDefaultType.Current };
            }
            
            // The edit mode is chosen after the record-date default is applied, so whichever
            // target is written receives that default.
            TraitEditMode trait = await DetermineEditMode();

            // Applying to all forms writes the options to the trait and clears any record-type
            // copy, so only the trait holds them. Otherwise only the record-type trait's metadata
            // receives them.
            if (trait == TraitEditMode.ApplyToAllForms)
            {
                Trait.MetaData ??= new TraitMetaData();
                Trait.MetaData = Trait.MetaData with 
                { 
                    DateMetaData = _dateData
                };

                // reset record type
                if (RecordTypeTrait.MetaData?.DateMetaData != null)
                {
                    RecordTypeTrait.MetaData = RecordTypeTrait.MetaData with
                    {
                        DateMetaData = null
                    };
                }
            }
            else
            {
                RecordTypeTrait.MetaData ??= new RecordTypeTraitMetaData();
                RecordTypeTrait.MetaData = RecordTypeTrait.MetaData with
                {
                    DateMetaData = _dateData
                };
            }
        }
    }
}
