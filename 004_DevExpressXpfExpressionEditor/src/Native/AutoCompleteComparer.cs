using System;
using System.Collections.Generic;
using DevExpress.Data.Controls.ExpressionEditor;

namespace DevExpress.Xpf.ExpressionEditor.Native
{
    /// <summary>
    /// Orders autocomplete items for a search string: the earlier the match in the value, the
    /// higher the item, so for "su" "Substring" and "Sum" (equal rank, so by value) come before
    /// "Result".
    /// </summary>
    public class AutoCompleteComparer : IComparer<AutoCompleteItem>
    {
        private readonly string searchString;

        public AutoCompleteComparer(string searchString)
        {
            this.searchString = searchString ?? string.Empty;
        }

        private int MatchIndex(AutoCompleteItem item)
        {
            // A value without the search string sorts after every match.
            int index = item.Value.IndexOf(searchString, StringComparison.CurrentCultureIgnoreCase);
            return index < 0 ? int.MaxValue : index;
        }

        public int Compare(AutoCompleteItem x, AutoCompleteItem y)
        {
            int result = MatchIndex(x).CompareTo(MatchIndex(y));
            return result != 0 ? result : StringComparer.CurrentCultureIgnoreCase.Compare(x.Value, y.Value);
        }
    }
}
