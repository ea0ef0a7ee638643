/*
 * Turns two checkboxes, one per boolean value, into a trait filter whose labels come from the
 * trait's selectable values. The constructor sets the labels and restores the checkbox state from
 * an existing filter, and GetTraitFilter turns the current checks back into a TraitFilter.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;

using Microsoft.Extensions.Logging;


using Galsanex.Model;

namespace Galsanex.ViewModel.Filtering
{
    public class BoolTraitFilterControl : TraitFilterControlViewModel
    {
        public BoolTraitFilterControl(
            IProjectStorage storage,
            RecordTypeTrait recordTypeTrait,
            TraitFilter? existingFilter
        )
            : base(storage, recordTypeTrait, existingFilter)
        {
            string[] selectableValues = Trait.MetaData?.SelectableValues;

            // With fewer than two selectable values the labels fall back to "Yes" and "No";
            // otherwise index 0 labels false and index 1 labels true.
            if (selectableValues == null || selectableValues.Length < 2)
            {
                Logger.LogWarning($"No selectable values found for bool trait name {Trait.Name}");
                
                TrueOptionValue = "Yes";
                FalseOptionValue = "No";
            }
            else
            {
                FalseOptionValue = selectableValues[0];
                TrueOptionValue = selectableValues[1];
            }

            if (existingFilter != null)
            {
                // A saved filter with a null value leaves both boxes unchecked, while a new filter
                // starts with the Equal comparison.
                if (existingFilter.Value != null)
                {
                    bool v = existingFilter.GetValue<bool>();

                    if (v)
                    {
                        TrueValueChecked = true;
                    }
                    else
                    {
                        FalseValueChecked = true;
                    }
                }
            }
            else
            {
                SelectComparison(Comparison.Equal);
            }
        }

        /// <summary>
        /// _falseOptionChecked backs FalseValueChecked and _trueValueChecked backs
        /// TrueValueChecked, so the declarations sit crossed with their properties.
        /// </summary>
        private bool _falseOptionChecked;
        public bool TrueValueChecked
        {
            get { return _trueValueChecked; }
            set { SetProperty(ref _trueValueChecked, value); }
        }

        private bool _trueValueChecked;
        public bool FalseValueChecked
        {
            get { return _falseOptionChecked; }
            set { SetProperty(ref _falseOptionChecked, value); }
        }

        public override TraitFilter GetTraitFilter()
        {
            // Both boxes checked match either value; only one checked matches that value.
            if (TrueValueChecked && FalseValueChecked)
            {
                // With both boxes checked, the filter gets value true, a combined label such as
                // "Yes, No", and false as an extra value.
                return CreateTraitFilter(true, $"{TrueOptionValue}, {FalseOptionValue}", new object?[] { false });
            }

            // Only false checked gives value false; only true checked gives true; with neither
            // checked the value is null and the label is empty.
            return FalseValueChecked
                ? CreateTraitFilter(false, FalseOptionValue)
                : CreateTraitFilter(TrueValueChecked ? true : null, TrueValueChecked ? TrueOptionValue : string.Empty);
        }

        public string FalseOptionValue { get; set; }

        public string TrueOptionValue { get; set; }
    }
}
