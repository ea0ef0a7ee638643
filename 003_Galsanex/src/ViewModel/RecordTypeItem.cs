/*
 * A menu entry for one RecordType that takes its label and color from the record type and adds
 * display state for a selection list. That state covers a child-count badge, a hide toggle, a
 * quick-capture badge and whether the description shows. LoadAsync fills the badge by asking
 * template storage for the type's child record types, and can first reload the record type itself.
 * IsFormEditEnabled and IsHidden together decide the inherited IsVisible flag.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;

namespace Galsanex.ViewModel
{
    public class RecordTypeItem : MenuItem<RecordType>
    {
        private bool _canBeHidden;
        private int? _childrenCount;
        private RelayCommand? _hideRelationshipCommand;
        private bool _isFormEditEnabled;
        private bool _isHidden;
        private bool _showChildrenCount;
        private bool _isGroupSelectionItem;
        private bool _showQuickCaptureBadge;

        /// <summary>
        /// Builds an entry with a synchronous action, copying the record type's color into the
        /// item.
        /// </summary>
        public RecordTypeItem(
            Action<MenuItem<RecordType>> action,
            RecordType key,
            Galsanex.Model.AppIcon icon)
            : base(action, key, key.Name, icon)
        {
            Color = key.Color;
        }

        /// <summary>
        /// Builds an entry with an asynchronous action and explicit icon, copying the record type's
        /// color into the item.
        /// </summary>
        public RecordTypeItem(
            Func<MenuItem<RecordType>, Task> action,
            RecordType key,
            Galsanex.Model.AppIcon icon)
            : base(action, key, key.Name, icon, false, false)
        {
            Color = key.Color;
        }

        /// <summary>
        /// Takes the icon from the record type's GetIcon().
        /// </summary>
        public RecordTypeItem(
            Func<MenuItem<RecordType>, Task> action,
            RecordType key)
            : this(action, key, key.GetIcon())
        {
        }

        /// <summary>
        /// Passes a null action, so only the record type is supplied.
        /// </summary>
        public RecordTypeItem(RecordType key)
            : this(null, key)
        {
        }

        public bool IsGroupSelectionItem
        {
            get => _isGroupSelectionItem;
            set
            {
                // ShowChildrenCount's getter reads this flag, so bindings would show a stale badge
                // unless told it changed too.
                if (SetProperty(ref _isGroupSelectionItem, value))
                {
                    OnPropertyChanged(nameof(ShowChildrenCount));
                }
            }
        }

        public bool ShowChildrenCount
        {
            // The badge is suppressed for group selection entries even when requested, so
            // _showChildrenCount true with IsGroupSelectionItem true yields false.
            get => _showChildrenCount && !IsGroupSelectionItem;
            set => SetProperty(ref _showChildrenCount, value);
        }

        public int? ChildrenCount
        {
            get => _childrenCount;
            set => SetProperty(ref _childrenCount, value);
        }

        public bool IsFormEditEnabled
        {
            get => _isFormEditEnabled;
            set
            {
                // IsVisible is only recomputed on an actual change: enabling edit forces the entry
                // visible so hidden entries can be edited, and disabling it makes visibility the
                // inverse of IsHidden. Changing IsHidden alone does not touch IsVisible.
                if (SetProperty(ref _isFormEditEnabled, value))
                {
                    if (value)
                    {
                        IsVisible = true;
                    }
                    else
                    {
                        IsVisible = IsHidden == false;
                    }
                }
            }
        }

        public bool IsHidden
        {
            get => _isHidden;
            set => SetProperty(ref _isHidden, value);
        }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public RelayCommand HideRelationshipCommand => _hideRelationshipCommand ??= new RelayCommand(ToggleHide);

        public bool CanBeHidden
        {
            get => _canBeHidden;
            set => SetProperty(ref _canBeHidden, value);
        }

        /// <summary>
        /// Computed from Description with no change notification of its own; LoadAsync raises it.
        /// </summary>
        public bool ShowDescription => !string.IsNullOrWhiteSpace(Description);

        public bool ShowQuickCaptureBadge
        {
            get => _showQuickCaptureBadge;
            set => SetProperty(ref _showQuickCaptureBadge, value);
        }

        public async Task LoadAsync(ITemplateStorage storage, bool refreshKey = false)
        {
            // Without a record type id there is nothing to look up, so the item is left unchanged.
            if (Key?.Id is null)
            {
                return;
            }

            // Replaces the key with a fresh copy from storage and refreshes the label and icon
            // from it.
            if (refreshKey)
            {
                Key = await storage.LookupAsync<RecordType>(Key.Id);
                Text = Key.Name;
                Icon = Key.GetIcon();
            }

            var row = await storage.GetChildRecordTypes(Key, false);
            // For example, three child types give a visible badge showing 3, while none hides the
            // badge and clears the count to null.
            if (row.Count > 0)
            {
                ShowChildrenCount = true;
                ChildrenCount = row.Count;
            }
            else
            {
                ShowChildrenCount = false;
                ChildrenCount = null;
            }
            OnPropertyChanged(nameof(ShowDescription));
        }

        public void ToggleHide() => IsHidden = !IsHidden;
    }
}
