using System.Collections.Generic;
using System.Windows;

namespace DevExpress.Xpf.ExpressionEditor.Native
{
    /// <summary>
    /// What the autocomplete view model needs from its view: the list box that shows the items and
    /// the rich edit being typed into. AutoCompleteNavigationService provides it from the template.
    /// </summary>
    public interface IAutoCompleteNavigationService
    {
        bool IsKeyboardFocusWithin { get; }
        string Text { get; }
        int CaretPosition { get; }
        Data.Controls.ExpressionEditor.AutoCompleteItem GetSelectedItem();
        IEnumerable<Data.Controls.ExpressionEditor.AutoCompleteItem> GetVisibleAutoCompleteItems();
        void OnItemsHostItemClicked();
        UIElement GetAutoCompleteItemsHost();
        Point GetPopupOffsetPoint(Point screenPosition);
        void PageDown();
        void PageUp();
    }
}
