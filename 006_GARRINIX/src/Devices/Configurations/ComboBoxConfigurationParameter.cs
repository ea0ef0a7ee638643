/*
 * Extends a string entry with an optional list of allowed choices and a required-entry flag, and
 * decides validity from them. Validate() checks the current Value through Validate(string). The
 * choice list can be swapped later through UpdateSelectableItems, which notifies listeners via
 * SelectableItemsChanged.
 */
using System;
using System.Collections.Generic;

namespace GARRINIX.Devices.Configurations
{
    public class ComboBoxConfigurationParameter : StringConfigurationParameter
    {
        public ComboBoxConfigurationParameter(string displayName, IList<string> selectableItems = null,
            Func<string, bool> validator = null, bool disableAutocorrection = false, bool isEntryRequired = false) :
            base(displayName, validator, disableAutocorrection)
        {
            SelectableItems = selectableItems;
            _validator = validator;
            DisplayName = displayName;
            DisableAutocorrection = disableAutocorrection;
            IsEntryRequired = isEntryRequired;
        }

        public bool IsEntryRequired { get; set; }

        public event EventHandler SelectableItemsChanged;

        protected void RaiseSelectableItemsChanged()
        {
            SelectableItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        public IList<string> SelectableItems { get; private set; }

        /// <summary>
        /// Only a parameter that started with a list may receive a new one; a parameter created
        /// with null items throws here.
        /// </summary>
        public void UpdateSelectableItems(IList<string> selectableItems)
        {
            if (SelectableItems == null) throw new InvalidOperationException("Selectable items must have existed previously in order to be updated");

            SelectableItems = selectableItems;

            RaiseSelectableItemsChanged();
        }

        public bool Validate(string value)
        {
            // A non-empty list turns the entry into a closed choice. Matching ignores case, so
            // with items Auto and Manual the value manual passes and Fixed fails; a null value
            // never matches.
            if (SelectableItems != null && SelectableItems.Count > 0)
            {
                foreach (string str in SelectableItems)
                {
                    if ((str != null) && (str.ToLower() == value?.ToLower()))
                        return true;
                }

                return false;
            }
            // With no list or an empty one, a required entry must hold non-whitespace text;
            // otherwise anything passes, including null.
            if (IsEntryRequired)
                return !string.IsNullOrWhiteSpace(value);
            return true;
        }

        public override bool Validate()
        {
            return this.Validate(Value);
        }
    }
}
