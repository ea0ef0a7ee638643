/*
 * Adapts the WPF RichEditControl to IIntelliSenseRichEdit, the interface the IntelliSense code
 * uses to read text, caret, layout bounds and DPI. A PopupIsOpen dependency property, false by
 * default, stops the control from closing popups while the auto-complete list is showing. The
 * inner control is replaced by ExpressionInnerRichEditControl, which receives the control's DPI.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.Mvvm.UI.Native;
using DevExpress.Xpf.RichEdit;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit.Internal;
using DevExpress.XtraRichEdit.Model;
using DevExpress.DataAccess.Native.ExpressionEditor;
namespace DevExpress.Xpf.ExpressionEditor.Native {
	public class IntelliSenseRichEdit : RichEditControl, IIntelliSenseRichEdit {
		static IntelliSenseRichEdit() {
			DependencyPropertyRegistrator<IntelliSenseRichEdit>.New()
				.Register(d => d.PopupIsOpen, out PopupIsOpenProperty, false);
		}
		public static readonly DependencyProperty PopupIsOpenProperty;
		public bool PopupIsOpen {
			get { return (bool)GetValue(PopupIsOpenProperty); }
			set { SetValue(PopupIsOpenProperty, value); }
		}
		protected override void OnActiveViewChanged(object sender, EventArgs e) {
			base.OnActiveViewChanged(sender, e);
			// Reapplied after every view change, so whichever view is active follows the skin
			// colors.
			ActiveView.AdjustColorsToSkins = true;
		}
		protected override InnerRichEditControl CreateInnerControl() {
			// Passes the DPI values as exposed through IIntelliSenseRichEdit to the inner control.
			IIntelliSenseRichEdit owner = this;
			return new ExpressionInnerRichEditControl(this, owner.DpiX, owner.DpiY);
		}
		protected override void ClosePopups() {
			// While the auto-complete popup is open, the base popup closing is skipped, so the
			// list stays visible.
			if(PopupIsOpen) return;
			base.ClosePopups();
		}
		int IIntelliSenseRichEdit.CaretPosition {
			get { return Document.CaretPosition.ToInt(); }
			set {
				// Negative positions and the current position are ignored, so setting 5 while the
				// caret is already at 5 creates no new DocumentPosition.
				if(((IIntelliSenseRichEdit)this).CaretPosition != value && value >= 0)
					Document.CaretPosition = Document.CreatePosition(value);
			}
		}
		Document IIntelliSenseRichEdit.Document { get { return Document; } }
		float IIntelliSenseRichEdit.DpiX { get { return DpiX; } }
		float IIntelliSenseRichEdit.DpiY { get { return DpiY; } }
		bool IIntelliSenseRichEdit.Focused { get { return IsFocused; } }
		DocumentModelAccessor IIntelliSenseRichEdit.Model { get { return Model; } }
		string IIntelliSenseRichEdit.Text {
			get { return Text; }
			set { Text = value; }
		}
		void IIntelliSenseRichEdit.BeginUpdate() {
		}
		void IIntelliSenseRichEdit.EndUpdate() {
		}
		RichEditBrushBase IIntelliSenseRichEdit.CreateBrush(System.Drawing.Color color) {
			// Copies alpha, red, green and blue one by one from the System.Drawing color into a
			// WPF color.
			return new RichEditBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
		}
		bool IIntelliSenseRichEdit.Focus() {
			// Moves keyboard focus explicitly, then reports whether the base logical focus call
			// succeeded.
			Keyboard.Focus(this);
			return base.Focus();
		}
		System.Drawing.Rectangle IIntelliSenseRichEdit.GetBoundsFromPosition(DevExpress.XtraRichEdit.API.Native.DocumentPosition caretPosition) {
			return GetBoundsFromPosition(caretPosition);
		}
		System.Drawing.Rectangle IIntelliSenseRichEdit.GetLayoutLogicalBoundsFromPosition(DevExpress.XtraRichEdit.API.Native.DocumentPosition position) {
			return GetLayoutLogicalBoundsFromPosition(position);
		}
		DevExpress.XtraRichEdit.API.Native.DocumentPosition IIntelliSenseRichEdit.GetPositionFromPoint(System.Drawing.PointF clientPoint) {
			return GetPositionFromPoint(clientPoint);
		}
		System.Drawing.Point IIntelliSenseRichEdit.PointToScreen(System.Drawing.Point clientPoint) {
			return PointToScreen(clientPoint);
		}
		void IIntelliSenseRichEdit.Invalidate() {
		}
	}
}
