/*
 * Edits one side of a two-value boolean option. Each instance holds either the first (negative) or
 * the second (positive) display value, and both instances sit in the same parent's EditControls.
 * Values come from the record type's selectable values if present, else from the trait's, else
 * they default to "No" and "Yes". HasChanges compares both siblings with the stored pair.
 * CommitChanges on the second instance writes the pair back as a new SelectableValues array.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    public class BooleanOptionControl : EditControlViewModel
    {
        private string _value;

        /// <summary>
        /// Parent must already be set here, because Invalidate calls it before the constructor
        /// returns. An empty array yields a null value and an immediate empty-value error.
        /// </summary>
        public BooleanOptionControl(bool isOption2, ITraitConfiguration trait)
            : base(trait, isOption2 ? StringResources.BooleanOption_PositiveOption : StringResources.BooleanOption_NegativeOption)
        {
            IsOption2 = isOption2;

            string[] selectableValues = RecordTypeTrait.MetaData?.SelectableValues;

            selectableValues ??= Trait.MetaData?.SelectableValues;

            if (selectableValues != null)
                _value = IsOption2 ? selectableValues.LastOrDefault() : selectableValues.FirstOrDefault();
            else
                _value = IsOption2 ? "Yes" : "No";

            Invalidate();
        }

        public bool IsOption2 { get; }

        public string Value
        {
            get => _value;
            set
            {
                if (SetProperty(ref _value, value))
                    Invalidate();
            }
        }

        /// <summary>
        /// Any non-empty string passes; after the error is updated, the parent re-evaluates its
        /// commands.
        /// </summary>
        private void Invalidate()
        {
            if (string.IsNullOrEmpty(Value))
                ErrorMessage = Header + StringResources.Validation_CannotBeEmpty;
            else
                ErrorMessage = null;

            Parent.InvalidateCommands();
        }

        public override bool HasChanges
        {
            get
            {
                var values = RecordTypeTrait.MetaData?.SelectableValues;

                values ??= Trait.MetaData?.SelectableValues;

                //If values are unspecified, then anything works and change is required
                if (values == null)
                    return true;

                //Next, either there already aren't two values, or two values of boolean options don't match
                if (values.Length < 2
                    || values[IsOption2 ? 1 : 0] != Value)
                    return true;

                // Expects a sibling for the other option to exist; First throws otherwise.
                var otherOption = Parent.EditControls
                    .OfType<BooleanOptionControl>()
                    .First(c => c.IsOption2 != IsOption2);

                if (otherOption.Value != values[IsOption2 ? 0 : 1])
                    return true;

                //Nothing's changed, not saving
                return false;
            }
        }

        /// <summary>
        /// Only the second option writes, so the pair is stored once. `with` copies the existing
        /// metadata and replaces only SelectableValues.
        /// </summary>
        public override async Task CommitChanges()
        {
            if (!IsOption2)
                return;

            var editMode = await DetermineEditMode(false);

            var option1 = Parent.EditControls
                .OfType<BooleanOptionControl>()
                .First(c => !c.IsOption2);

            var selectableValues = new[] { option1.Value, Value };

            if (editMode == TraitEditMode.CurrentFormOnly)
                RecordTypeTrait.MetaData = (RecordTypeTrait.MetaData ?? new RecordTypeTraitMetaData())
                    with { SelectableValues = selectableValues };
            else
                Trait.MetaData = (Trait.MetaData ?? new TraitMetaData())
                    with { SelectableValues = selectableValues };
        }
    }
}
