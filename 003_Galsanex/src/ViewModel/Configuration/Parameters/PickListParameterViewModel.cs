/*
 * Edits a pick-list parameter by holding a selected item against an _original baseline. HasChanges
 * compares the two with null handled explicitly, and IsValid only requires a selection. The
 * parameter's AvailableItemsChanged event is forwarded as a change to AvailableItems, and the
 * handler is removed on disposal. Each real selection change raises SelectedItemChanged for
 * listeners outside the binding system.
 */
using System;
using System.Collections.Generic;
using GARRINIX.Devices.Configurations;

namespace Galsanex.ViewModel.Configuration.Parameters
{
    using PickListItem = GARRINIX.Devices.Configurations.PickListItem;
    public class PickListParameterViewModel : ReceiverConfigurationParameterViewModel<PickListConfigurationParameter>
    {

        /// <inheritdoc />
        public PickListParameterViewModel(PickListConfigurationParameter parameter) : base(parameter)
        {
            // The selection and the baseline start equal, so a new view model reports no changes.
            SelectedItem = _original = parameter.SelectedItem;

            // The subscription keeps this view model reachable from the parameter until Dispose
            // removes it.
            parameter.AvailableItemsChanged += OnAvailableItemsChanged;
        }

        private void OnAvailableItemsChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(AvailableItems));
        }

        /// <summary>
        /// The list is read live from the parameter; no copy is kept here.
        /// </summary>
        public IList<PickListItem?>? AvailableItems => Parameter.AvailableItems;

        public event EventHandler? SelectedItemChanged;

        /// <inheritdoc />
        public override bool HasChanges
        {
            get
            {
                // The selection is read into a local once, so the null check and the Equals call
                // see the same item.
                var selectedItem = SelectedItem;
                if (selectedItem == null)
                {
                    // With no selection, there is a change only if the baseline had one; null
                    // against null counts as unchanged.
                    return _original != null;
                }

                // The comparison uses the item's Equals, so a different instance counts as the
                // same selection if Equals treats it as equal.
                return !selectedItem.Equals(_original);
            }
        }


        /// <inheritdoc />
        public override bool IsValid => SelectedItem != null;

        public PickListItem? SelectedItem
        {
            get => field;
            set
            {
                if (SetProperty(ref field, value))
                {
                    // The custom event fires before HasChanges and IsValid are re-raised.
                    RaiseSelectedItemChanged();
                    OnPropertyChanged(nameof(HasChanges));
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        private PickListItem? _original;

        /// <inheritdoc />
        public override void CommitChanges(bool updateOriginal = true)
        {
            Parameter.SelectedItem = SelectedItem;
            if (updateOriginal)
            {
                // The baseline is read back from the parameter so that it holds whatever the
                // parameter accepted.
                _original = Parameter.SelectedItem;
            }

            OnPropertyChanged(nameof(HasChanges));
        }

        /// <inheritdoc />
        public override void Undo()
        {
            SelectedItem = _original;
        }

        /// <inheritdoc />
        public override void Refresh()
        {
            OnPropertyChanged(nameof(AvailableItems));
            // AvailableItems is raised before the selection is reloaded, so bound lists show the
            // current items when SelectedItem changes. The edit is discarded.
            SelectedItem = _original = Parameter.SelectedItem;
        }

        /// <inheritdoc />
        public new void RaisePropertyChanged(string propertyName)
        {
            // These public members hide base members of the same name and simply forward to them.
            OnPropertyChanged(propertyName);
        }

        /// <inheritdoc />
        public new void ValidateAllProperties()
        {
            base.ValidateAllProperties();
        }

        protected virtual void RaiseSelectedItemChanged()
        {
            SelectedItemChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The handler is detached only on explicit disposal, matching the subscription
                // made in the constructor.
                Parameter.AvailableItemsChanged -= OnAvailableItemsChanged;
            }

            base.Dispose(disposing);
        }
    }
}
