/*
 * Gives the expression editor's autocomplete logic access to two UI parts: a list box that shows
 * the suggestions and the IntelliSense rich edit that holds the expression. Both are dependency
 * properties, usually set in XAML. Each interface member forwards to one of them, so both must be
 * set before any member is called. Paging raises synthetic key events on the list box so that its
 * own keyboard handling moves the selection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DevExpress.DataAccess.Native.ExpressionEditor;
using DevExpress.Mvvm.Native;
using DevExpress.Mvvm.UI.Native;
using DevExpress.Xpf.Core.Native;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Internal;
using IServiceContainer = DevExpress.Mvvm.IServiceContainer;

namespace DevExpress.Xpf.ExpressionEditor.Native
{
    public class AutoCompleteNavigationService : Mvvm.UI.ServiceBase, IAutoCompleteNavigationService
    {
        public IntelliSenseRichEdit IntelliSenseRichEdit
        {
            get { return (IntelliSenseRichEdit)GetValue(IntelliSenseRichEditProperty); }
            set { SetValue(IntelliSenseRichEditProperty, value); }
        }

        public static readonly DependencyProperty ItemsHostProperty;
        public static readonly DependencyProperty IntelliSenseRichEditProperty;

        public ListBoxEdit ItemsHost
        {
            get { return (ListBoxEdit)GetValue(ItemsHostProperty); }
            set { SetValue(ItemsHostProperty, value); }
        }

        bool IAutoCompleteNavigationService.IsKeyboardFocusWithin
        {
            get { return ItemsHost.IsKeyboardFocusWithin; }
        }

        string IAutoCompleteNavigationService.Text
        {
            get { return IntelliSenseRichEdit.Text; }
        }

        int IAutoCompleteNavigationService.CaretPosition
        {
            get { return ((IIntelliSenseRichEdit)IntelliSenseRichEdit).CaretPosition; }
        }

        Data.Controls.ExpressionEditor.AutoCompleteItem IAutoCompleteNavigationService.GetSelectedItem()
        {
            return (Data.Controls.ExpressionEditor.AutoCompleteItem)ItemsHost.SelectedItem;
        }

        IEnumerable<Data.Controls.ExpressionEditor.AutoCompleteItem> IAutoCompleteNavigationService.GetVisibleAutoCompleteItems()
        {
            // The popup content source is cast item by item, and Cast throws InvalidCastException
            // during enumeration if any item is not an AutoCompleteItem.
            IEnumerable<object> itemsSource= (IEnumerable<object>)((ISelectorEdit)ItemsHost).GetPopupContentItemsSource();
            return itemsSource.Cast<Data.Controls.ExpressionEditor.AutoCompleteItem>();
        }

        void IAutoCompleteNavigationService.OnItemsHostItemClicked()
        {
            // Hit-tests the current mouse position inside the list and walks up to the enclosing
            // ListBoxEditItem. A click on empty space or padding finds no item and leaves
            // EditValue unchanged.
            var listBoxEditItem = ItemsHost.InputHitTest(Mouse.GetPosition(ItemsHost)).FindParentObject<ListBoxEditItem>();
            if (listBoxEditItem != null)
                ItemsHost.EditValue = listBoxEditItem.DataContext;
        }
        
        UIElement IAutoCompleteNavigationService.GetAutoCompleteItemsHost()
        {
            return ItemsHost;
        }

        Point IAutoCompleteNavigationService.GetPopupOffsetPoint(Point screenPosition)
        {
            // Converts the point from the coordinate space of the rich edit's Surface into the
            // coordinate space of the rich edit itself.
            return IntelliSenseRichEdit.Surface.TranslatePoint(screenPosition, IntelliSenseRichEdit);
        }

        void IAutoCompleteNavigationService.PageDown()
        {
            // Routes a KeyDown event with a zero timestamp to the list box as if PageDown had been
            // pressed, so the list's own paging logic picks the new selection.
            ItemsHost.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(ItemsHost), 0, Key.PageDown) { RoutedEvent = Keyboard.KeyDownEvent });
        }

        void IAutoCompleteNavigationService.PageUp()
        {
            ItemsHost.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(ItemsHost), 0, Key.PageUp) { RoutedEvent = Keyboard.KeyDownEvent });
        }

        static AutoCompleteNavigationService()
        {
            // Fills both property identifiers through the out parameters. The getters and setters
            // above depend on these fields being set here.
            DependencyPropertyRegistrator<AutoCompleteNavigationService>.New()
               .Register(d => d.ItemsHost, out ItemsHostProperty)
               .Register(d => d.IntelliSenseRichEdit, out IntelliSenseRichEditProperty);
        } 
    }
}
