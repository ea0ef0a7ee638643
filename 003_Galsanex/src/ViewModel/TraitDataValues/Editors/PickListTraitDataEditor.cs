/*
 * Presents a trait's allowed strings as a single-choice list. The constructor takes the allowed
 * strings from the record-type trait metadata, then the trait metadata, then falls back to a
 * single "n/a" entry. It wraps each in a SelectableValueViewModel, preselects the entry equal to
 * the stored string, and subscribes to its changes. Selecting an item deselects the others and
 * makes it SelectedValue, which updates the display, clears a pending delete and advances to the
 * next editor. Commit writes the selected string back.
 */
using Galsanex.Storage.Model.Mutable;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Galsanex.ViewModel.TraitDataValues; using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel.TraitDataValues.Editors
{
    public class SelectableValueViewModel(string value) : DorneBex.Mvvm.ViewModel.ViewModelBase
    {
        private bool _isSelected;
        public string Value { get; } = value;

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }

    public class PickListTraitDataEditor : TraitDataEditor<MutableStringTraitData>
    {
        private SelectableValueViewModel? _selectedValue;

        public PickListTraitDataEditor(IRecordValueEditor host, MutableStringTraitData stringTraitData) : base(host, stringTraitData)
        {
            var values = RecordTypeTrait.MetaData?.SelectableValues ?? Trait.MetaData?.SelectableValues;
            if (values == null)
            {
                Logger.LogError("Failed to find picklist values in meta data");
                Logger.LogWarning($"{TraitName} does not have any pick list values.");
                values = ["n/a"];
            }

            SelectableValueViewModel? selectedValue = null;
            // ToList runs the lambda once, so the preselection and handlers are set up during
            // construction. If the stored string appears twice, both items are marked selected and
            // the later one becomes the selection.
            Values = values.Select(s =>
            {
                var vm = new SelectableValueViewModel(s);
                if (stringTraitData.Value == s)
                {
                    vm.IsSelected = true;
                    DisplayValue = s;
                    selectedValue = vm;
                }
                vm.PropertyChanged += OnChildPropertyChanged;

                return vm;
            }).ToList();

            // Because the matched item is already selected, this assignment also fires GoNext when
            // a stored value exists.
            SelectedValue = selectedValue;
        }

        public IEnumerable<SelectableValueViewModel> Values { get; set; }

        public override bool HasValue => SelectedValue is not null;

        public SelectableValueViewModel? SelectedValue
        {
            get => _selectedValue;
            set
            {
                if (SetProperty(ref _selectedValue, value))
                {
                    DisplayValue = value?.Value;
                    OnPropertyChanged(nameof(HasValue));

                    // Choosing a value undoes a pending delete of this trait.
                    if (value is not null && MarkedForDelete)
                    {
                        MarkForDelete(false);
                    }

                    if (value?.IsSelected == true)
                    {
                        GoNext().SafeFireAndForget(Logger);
                    }
                }
            }
        }

        private void OnChildPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var vm = (SelectableValueViewModel)sender!;
            if (e.PropertyName!.Equals(nameof(SelectableValueViewModel.IsSelected)))
            {
                if (vm.IsSelected == true)
                {
                    // Deselecting the previous selection re-enters this handler and briefly sets
                    // SelectedValue to null before the new item is assigned.
                    foreach (var aVm in Values)
                    {
                        if (aVm != vm)
                        {
                            aVm.IsSelected = false;
                        }
                    }
                    SelectedValue = vm;
                }
                else
                {
                    // Unselecting an item clears the selection only if that item was the current
                    // one.
                    if (SelectedValue == vm)
                    {
                        SelectedValue = null;
                    }
                }
            }
        }

        public override object? GetRawValue() => TraitData?.Value;

        protected internal override bool CommitToTraitData()
        {
            if (SelectedValue == null) return false;

            // A selection that is not one of the listed items is not committed.
            if (Values.Contains(SelectedValue))
            {
                TraitData!.Value = SelectedValue?.Value;
                return true;
            }

            return false;
        }
    }
}
