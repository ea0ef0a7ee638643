/*
 * Pairs a current and a previous selection list and renders the current one as a short label.
 */
using System;
using System.Collections;
using System.Linq;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    public class AggregatePickListItem
    {
        public AggregatePickListItem(IList currentSelection, IList oldValue)
        {
            CurrentSelection = currentSelection;
            OldValue = oldValue;
        }

        public IList CurrentSelection { get; }

        public IList OldValue { get; }

        public override string ToString()
        {
            // Null or empty gives an empty string, one item gives its text, and three items A, B,
            // C give "A +2".
            return CurrentSelection == null || CurrentSelection.Count == 0
                ? string.Empty
                : CurrentSelection.Count <= 1
                    ? CurrentSelection[0].ToString()
                    : $"{CurrentSelection[0]} +{CurrentSelection.Count - 1}";
        }
    }
}
