/*
 * Edits the list of allowed pick list values for a trait. The control loads the trait's selectable
 * values into an observable list of PickListItem rows, validates the list as it changes, and
 * writes it back to trait metadata on commit. Each row owns add and remove commands that go
 * through the control's AddNew and Remove, which change Values on the UI thread. The control and
 * every row all listen to Values.CollectionChanged, so a structural change re-validates the
 * control, marks it changed, and refreshes each row's command availability. Editing a row's text
 * re-validates the control through Invalidate but does not set HasChanges.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel
{
    public class PickListConfigurationControl : EditControlViewModel
    {
        /// <summary>
        /// Set by the first collection change after construction and never reset here; it backs
        /// HasChanges.
        /// </summary>
        bool _hasChanges;

        /// <summary>
        /// maxValues is the row limit that Invalidate checks. A null header falls back to the
        /// resource title.
        /// </summary>
        public PickListConfigurationControl(ITraitConfiguration parent, string? header = null, int maxValues = 50) : base(parent, header ?? Properties.StringResources.PickList_PickListValues)
        {
            MaxValues = maxValues;

            var selectableValues = Trait.MetaData?.SelectableValues;
            if (selectableValues == null || selectableValues.Length == 0)
            {
                // Missing values are logged only when the trait's original is active; loading
                // continues either way.
                if (Trait.Original?.IsActive ?? false)
                {
                    Storage.Logger.LogWarning($"No pick list values defined on {Trait.Name}");
                }
            }
            Values = [];
            if (selectableValues != null && selectableValues.Length > 0)
            {
                foreach (string selectableValue in selectableValues)
                {
                    Values.Add(new PickListItem(this)
                    {
                        DisplayValue = selectableValue
                    });
                }
            }
            else
            {
                // With no stored values, one empty row is added so the editor has a row to type
                // into. Invalidate treats that single empty row as having no values.
                Values.Add(new PickListItem(this));
            }

            // must not hook up the event sooner than this or it'll mark control as dirty
            Values.CollectionChanged += OnCollectionChanged;
        }

        public int MaxValues { get; set; }
        public ObservableCollection<PickListItem> Values { get; }

        void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Any insert or removal re-validates first. Then, only on the first change, HasChanges
            // is raised.
            Invalidate();
            if (!_hasChanges)
            {
                _hasChanges = true;
                OnPropertyChanged(nameof(HasChanges));
            }
        }

        internal void Invalidate()
        {
            // With MaxValues 50: zero rows, or one row with empty text, gives the at-least-one
            // error. 51 rows gives the exceeded message formatted with 50. Any count from 1 to 50
            // clears ErrorMessage. An empty row among several rows is not flagged here.
            if (Values.Count < 1 || (Values.Count == 1 && string.IsNullOrEmpty(Values[0].DisplayValue)))
                ErrorMessage = Properties.StringResources.PickList_MustHaveAtLeastOneValue;
            else if (Values.Count > MaxValues)
            {
                // The singular resource is used only when the limit is exactly one.
                string? exceededMsg = MaxValues == 1 ? Properties.StringResources.PickList_MaxValueExceeded : Properties.StringResources.PickList_MaxValuesExceeded;
                ErrorMessage = string.Format(exceededMsg, MaxValues);
            }
            else
            {
                ErrorMessage = null;
            }
        }

        public Task AddNew(PickListItem insertPoint)
        {
            // The new row goes directly after insertPoint. If insertPoint is not in Values,
            // IndexOf gives -1 and the row lands at index 0.
            int insertIndex = Values.IndexOf(insertPoint);
            int nextIndex = insertIndex + 1;

            var newInsert = new PickListItem(this);
            // The insert is run through the app on the UI thread, and the returned task is that
            // dispatch.
            return Parent.App.InvokeOnUIAsync(() => Values.Insert(nextIndex, newInsert));
        }

        internal Task Remove(PickListItem pickListItem)
        {
            return Parent.App.InvokeOnUIAsync(() => Values.Remove(pickListItem));
        }

        public override bool HasChanges => _hasChanges;

        /// <summary>
        /// The edit mode decides the target. ApplyToAllForms writes to the trait's own metadata,
        /// and any other mode writes only to the record type's metadata. Records are replaced by
        /// copies made with 'with', starting from new metadata when none exists.
        /// </summary>
        public async override Task CommitChanges()
        {
            var editMode = await DetermineEditMode();

            var values = GetSelectableValues();

            if (editMode == TraitEditMode.ApplyToAllForms)
            {
                Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with
                {
                    SelectableValues = values
                };

                // Values in RecordTypeTrait.MetaData should not override the Trait.MetaData
                if (RecordTypeTrait.MetaData != null && RecordTypeTrait.MetaData.SelectableValues != null)
                {
                    // Replaced only when a list is present, so record type metadata without one is
                    // left as it is.
                    RecordTypeTrait.MetaData = RecordTypeTrait.MetaData with { SelectableValues = null };
                }
            }
            else
            {
                RecordTypeTrait.MetaData = (RecordTypeTrait.MetaData ?? new RecordTypeTraitMetaData()) with
                {
                    SelectableValues = values
                };
            }
        }

        string[] GetSelectableValues()
        {
            // Row texts are taken in display order, empty ones included, with no trimming or
            // de-duplication.
            return Values.Select(i => i.DisplayValue!).ToArray();
        }
    }


    /// <summary>
    /// One editable row of the pick list, exposing its text and add and remove commands through the
    /// text list item editor interface.
    /// </summary>
    public class PickListItem : ViewModelBase, ITextListItemEditor
    {
        AsyncRelayCommand? _addCommand;
        string? _displayValue;
        AsyncRelayCommand? _removeCommand;

        public PickListItem(PickListConfigurationControl parent)
        {
            Parent = parent;
            // Every row subscribes to the parent's list, so any insert or removal refreshes this
            // row's command state. The subscription is made before the row itself is added.
            Parent.Values.CollectionChanged += OnCollectionChanged;
        }

        public System.Windows.Input.ICommand AddItemCommand => _addCommand ?? (_addCommand = new AsyncRelayCommand(AddNew, CanAddNew));

        public bool CommandButtonsVisible => true;

        public System.Windows.Input.ICommand RemoveItemCommand => _removeCommand ?? (_removeCommand = new AsyncRelayCommand(Remove, CanRemove));

        public PickListConfigurationControl Parent { get; }
        public bool PreventDirectEdit => false;

        public string? InputScopeName => null;

        public string? DisplayValue
        {
            get => _displayValue;
            set
            {
                // A text change refreshes both commands, because adding depends on non-empty text,
                // and it re-validates the parent.
                if (SetProperty(ref _displayValue, value))
                {
                    Invalidate();
                }
            }
        }

        public bool IsMultiline => false;

        public string? Description => null;

        void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // The parent's own handler already re-validates on collection changes, so only command
            // state is refreshed here.
            Invalidate(false);
        }

        void Invalidate(bool notifyParent = true)
        {
            AddItemCommand.InvalidateCanExecute();
            RemoveItemCommand.InvalidateCanExecute();
            if (notifyParent)
                Parent.Invalidate();
        }

        bool CanRemove()
        {
            // The last remaining row cannot be removed, so the list keeps at least one row.
            if (Parent.Values.Count <= 1)
                return false;
            return true;
        }

        Task Remove()
        {
            return Parent.Remove(this);
        }

        async Task AddNew()
        {
            // Checks for empty text again even though CanAddNew disables the command; it shows a
            // warning toast instead of adding.
            if (string.IsNullOrEmpty(DisplayValue))
            {
                await ToastNotification.ShowWarning(Properties.StringResources.PickList_CannotAddEmpty);
                return;
            }

            await Parent.AddNew(this).ConfigureAwait(false);
        }

        bool CanAddNew()
        {
            if (string.IsNullOrEmpty(DisplayValue))
                return false;
            return true;
        }
    }
}
