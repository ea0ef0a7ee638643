/*
 * Groups several form items into one form item whose value is the collection of its children. The
 * children stay reachable by key through Items, a read-only view of the passed dictionary, and in
 * the order of that dictionary's values through enumeration. The group counts as valid only when
 * every child reports a valid value. A header is shown only when a non-blank group name is given.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class SingleLineFormItem : FormItem<IEnumerable<FormItem>>, IEnumerable<FormItem>
    {
        private string _groupHeader;
        private bool _showGroupHeader;

        public SingleLineFormItem(string key, string groupDisplayName, IDictionary<string, FormItem> formItems)
            : base(key)
        {
            GroupHeader = groupDisplayName;
            // ReadOnlyDictionary wraps rather than copies, so later changes to the passed
            // dictionary show through Items.
            Items = new ReadOnlyDictionary<string, FormItem>(formItems);
            Value = formItems.Values;

            // Empty or whitespace names keep the header hidden; the two shorter constructors
            // always pass an empty string, so their groups start without a header.
            if (!string.IsNullOrWhiteSpace(groupDisplayName))
                ShowGroupHeader = true;
        }

        public SingleLineFormItem(string key, IDictionary<string, FormItem> formItems)
            : this(key, string.Empty, formItems)
        {
        }

        public SingleLineFormItem(IDictionary<string, FormItem> formItems)
            : this(System.Guid.NewGuid().ToString(), string.Empty, formItems)
        {
        }

        public string GroupHeader
        {
            get => _groupHeader;
            set
            {
                _groupHeader = value;
                RaisePropertyChanged(nameof(GroupHeader));
            }
        }

        public IReadOnlyDictionary<string, FormItem> Items { get; }

        public bool ShowGroupHeader
        {
            get => _showGroupHeader;
            set
            {
                _showGroupHeader = value;
                RaisePropertyChanged(nameof(ShowGroupHeader));
            }
        }

        public IEnumerator<FormItem> GetEnumerator() => Value.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// An empty group has no invalid child, so All returns true and the group is valid.
        /// </summary>
        protected override bool ValidateValue() => Value.All(item => item.IsValidValue);
    }
}
