/*
 * Adds to a menu item a read-only list of icon categories, fixed at construction: empty for the
 * command-based constructor, and the distinct values of the params array for the action-based one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel
{
    public class SelectableIconMenuItem : MenuItem
    {
        public SelectableIconMenuItem(string text, AppIcon icon, ICommand command)
            : base(text, icon, command)
        {
            Categories = [];
        }

        public SelectableIconMenuItem(System.Action<MenuItem> action, string text, AppIcon icon, params IconCategory[] categories)
            : base(action, text, icon)
        {
            // A null or empty array gives an empty list, and duplicates collapse, so categories A,
            // B, A yield two entries.
            Categories = categories is null || categories.Length == 0
                ? []
                : [.. categories.Distinct()];
        }

        public IReadOnlyList<IconCategory> Categories { get; }

        public bool HasCategories => Categories is { Count: > 0 };
    }
}
