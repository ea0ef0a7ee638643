/*
 * View model for the expression editor's auto-complete popup, implementing IAutoCompleteWindow on
 * top of an IAutoCompleteNavigationService resolved from the view. SetItems delivers the full
 * list, which is kept in RealItemsSource, while ItemsSource holds the filtered and ordered view.
 * EditValue marks the highlighted item, and MoveUp and MoveDown step it through the visible items.
 * Show positions and opens the popup, selects the first visible item and opens a right-placed
 * ToolTip with that item's Description. Commands bound from the view forward clicks and focus to
 * the IntelliSenseListClick and GotFocus events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DevExpress.Data.Controls.ExpressionEditor;
using DevExpress.DataAccess.Native.ExpressionEditor;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Mvvm.UI.Native;
using DevExpress.Mvvm.Native;
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.ExpressionEditor.Native;
namespace DevExpress.Xpf.ExpressionEditor.Native {
	[POCOViewModel]
	public class AutoCompleteListViewModel : ViewModelBase, IAutoCompleteWindow {
		readonly ToolTip toolTip;
		public static AutoCompleteListViewModel Create() { return ViewModelSource.Create(() => new AutoCompleteListViewModel()); }
		/// <summary>
		/// Holds the last search string, which SetItems reuses. Because it starts empty, SetItems
		/// initially keeps every item, since IndexOf with an empty string returns 0.
		/// </summary>
		string searchString = string.Empty;
		public AutoCompleteListViewModel() {
			toolTip = new ToolTip() { Placement = PlacementMode.Right, StaysOpen = true };
		}
		IAutoCompleteNavigationService autoCompleteNavigationService;
		IAutoCompleteNavigationService AutoCompleteNavigationService {
			// Resolved lazily from the view model's services and cached once found. Members other
			// than GetText dereference it directly.
			get { return autoCompleteNavigationService ?? (autoCompleteNavigationService = this.GetService<IAutoCompleteNavigationService>()); }
		}
		public bool IsKeyboardFocusWithin {
			get { return AutoCompleteNavigationService.IsKeyboardFocusWithin; }
		}
		IEnumerable<DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem> RealItemsSource { get; set; }
		public virtual IEnumerable<DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem> ItemsSource { get; set; }
		public virtual object EditValue { get; set; }
		public virtual int SelectedIndex { get; set; }
		public virtual bool PopupIsOpen { get; set; }
		public DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem GetSelectedItem() {
			return AutoCompleteNavigationService.GetSelectedItem();
		}
		public string GetText() {
			// The null-conditional makes this return null when no navigation service is available.
			return AutoCompleteNavigationService?.Text;
		}
		public int GetCaretPosition() {
			return AutoCompleteNavigationService.CaretPosition;
		}
		public void OnItemsHostItemClicked() {
			AutoCompleteNavigationService.OnItemsHostItemClicked();
		}
		public IEnumerable<DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem> GetVisibleListBoxItems() {
			return AutoCompleteNavigationService.GetVisibleAutoCompleteItems();
		}
		[Command]
		public void ItemsHostMouseUp() {
			RaiseMouseClickInner();
		}
		[Command]
		public void ItemsHostGotFocus() {
			RaiseGotFocusInner();
		}
		[Command]
		public void SelectedIndexChanged() {
			ShowTooltip();
		}
		void ShowTooltip() {
			// Nothing happens when no item is selected. Otherwise an open tooltip is closed first,
			// then re-targeted at the items host, filled with the item's Description and reopened.
			DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem item = AutoCompleteNavigationService.GetSelectedItem();
			if (item != null) {
				if (toolTip.IsOpen) toolTip.IsOpen = false;
				FrameworkElement itemsHost = (FrameworkElement)AutoCompleteNavigationService.GetAutoCompleteItemsHost();
				toolTip.PlacementTarget = itemsHost;
				Point popupOffsetPoint = new Point(HorizontalOffset + itemsHost.ActualWidth, VerticalOffset);
				toolTip.Content = item.Description;
				toolTip.IsOpen = true;
			}
		}
		event EventHandler GotFocusInner;
		protected virtual void RaiseGotFocusInner() {
			if(GotFocusInner != null)
				GotFocusInner(this, EventArgs.Empty);
		}
		event EventHandler IAutoCompleteWindow.GotFocus { add { GotFocusInner += value; } remove { GotFocusInner -= value; } }

		event EventHandler MouseClickInner;
		/// <summary>
		/// Tells the navigation service about the click before the IntelliSenseListClick
		/// subscribers run.
		/// </summary>
		protected virtual void RaiseMouseClickInner() {
			OnItemsHostItemClicked();
			if(MouseClickInner != null)
				MouseClickInner(this, EventArgs.Empty);
		}
		event EventHandler IAutoCompleteWindow.IntelliSenseListClick { add { MouseClickInner += value; } remove { MouseClickInner -= value; } }

		bool IAutoCompleteWindow.IsShowing { get { return PopupIsOpen; } }
		bool IAutoCompleteWindow.IsFocused { get { return IsKeyboardFocusWithin; } }
		/// <summary>
		/// Both selection properties tolerate having no selection, and SelectedItemKind then falls
		/// back to the enum's default value.
		/// </summary>
		string IAutoCompleteWindow.SelectedItem { get { return Convert.ToString(GetSelectedItem()?.Value); } }
		AutoCompleteItemKind IAutoCompleteWindow.SelectedItemKind { get { return GetSelectedItem()?.ItemKind ?? default(AutoCompleteItemKind); } }
		int IAutoCompleteWindow.SelectedIndex { get { return SelectedIndex; } set { SelectedIndex = value; } }
		public virtual double HorizontalOffset { get; set; }
		public virtual double VerticalOffset { get; set; }
		void IAutoCompleteWindow.Show(System.Drawing.Point screenPosition) {
			// EditValue is cleared before the popup opens and set to the first visible item only
			// after PopupIsOpen is true, so the selection comes from the items visible at that
			// point. The offsets come from the navigation service converting the screen point.
			EditValue = null;
			Point popupOffsetPoint = AutoCompleteNavigationService.GetPopupOffsetPoint(new Point(screenPosition.X, screenPosition.Y));
			HorizontalOffset = popupOffsetPoint.X;
			VerticalOffset = popupOffsetPoint.Y;
			PopupIsOpen = true;
			EditValue = VisibleListBoxItems.FirstOrDefault();
			ShowTooltip();
		}
		void IAutoCompleteWindow.Hide() {
			toolTip.IsOpen = false;
			PopupIsOpen = false;
		}
		IEnumerable<DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem> VisibleListBoxItems {
			get { return GetVisibleListBoxItems(); }
		}
		int IAutoCompleteWindow.VisibleItemsCount { get { return VisibleListBoxItems.Count(); } }
		void IAutoCompleteWindow.MoveUp() {
			int currentIndex = GetCurrentEditValueIndex();
			// At the first item (index 0) or with an empty list (index -1), the selection does not
			// move.
			if(currentIndex > 0) {
				DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem newItem = VisibleListBoxItems.ElementAt(--currentIndex);
				EditValue = newItem;
			}
		}
		void IAutoCompleteWindow.PageUp() {
			AutoCompleteNavigationService.PageUp();
		}
		void IAutoCompleteWindow.MoveDown() {
			int currentIndex = GetCurrentEditValueIndex();
			// With 3 visible items and EditValue at index 2, the test 2 < 2 fails and the
			// selection stays on the last item. An empty list gives -1 < -1, so again nothing
			// moves.
			if(currentIndex < VisibleListBoxItems.Count() - 1) {
				DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem newItem = VisibleListBoxItems.ElementAt(++currentIndex);
				EditValue = newItem;
			}
		}
		void IAutoCompleteWindow.PageDown() {
			AutoCompleteNavigationService.PageDown();
		}
		int GetCurrentEditValueIndex() {
			// Finds EditValue among the visible items by reference comparison. It returns -1 when
			// there are no items and throws InvalidOperationException when EditValue is not among
			// them, for example when it is null while the list is non-empty.
			int currentIndex = 0;
			if(!VisibleListBoxItems.Any())
				return -1;
			foreach(DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem item in VisibleListBoxItems) {
				if(EditValue == item) return currentIndex;
				currentIndex++;
			}
			throw new InvalidOperationException();
		}
		void IAutoCompleteWindow.ApplySearchString(string searchString) {
			// Without a full list there is nothing to filter, so the view shows no items and no
			// selection.
			if(RealItemsSource == null) {
				ItemsSource = Enumerable.Empty<DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem>();
				EditValue = null;
				return;
			}
			// The assignment stores the new search string for later SetItems calls before it is
			// tested.
			if(string.IsNullOrEmpty(this.searchString = searchString)) {
				ItemsSource = RealItemsSource;
			}else {
				// Keeps items that contain the text anywhere, ignoring case, so "len" matches
				// "LEN". AutoCompleteComparer decides the order.
				ItemsSource = RealItemsSource.Where(x => x.Value.IndexOf(searchString, StringComparison.CurrentCultureIgnoreCase) >= 0).OrderBy(x => x, new AutoCompleteComparer(searchString));
			}
			EditValue = ItemsSource.FirstOrDefault();
			// The tooltip stays open only while some item is selected.
			toolTip.IsOpen = EditValue != null;
		}
		void IAutoCompleteWindow.SetItems(IEnumerable<DevExpress.Data.Controls.ExpressionEditor.AutoCompleteItem> items) {
			// Keeps the full list so later searches can filter it again.
			RealItemsSource = items;
			// As in ApplySearchString, this match is case-insensitive, and it
			// throws if items is null.
			ItemsSource = RealItemsSource.Where(x => x.Value.IndexOf(this.searchString, StringComparison.CurrentCultureIgnoreCase) >= 0).OrderBy(x => x, new AutoCompleteComparer(searchString));
			EditValue = ItemsSource.FirstOrDefault();
		}
		void IAutoCompleteWindow.ScrollItemsList(int delta) {
		}
		void IAutoCompleteWindow.Dispose() {
		}
	}
}
