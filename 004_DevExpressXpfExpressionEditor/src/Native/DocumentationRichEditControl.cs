/*
 * A rich edit control for documentation text. It uses a simple inner control and readjusts the
 * active view's colors to the skin each time the view changes. On first load it gives the simple
 * view a padding of 4.
 */
using System.Windows;
using System.Windows.Forms;
using DevExpress.DataAccess.Native.ExpressionEditor;
using DevExpress.Xpf.RichEdit;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.Internal;

namespace DevExpress.Xpf.ExpressionEditor.Native
{
    public class DocumentationRichEditControl : RichEditControl
    {
        protected override void OnActiveViewChanged(object sender, System.EventArgs e)
        {
            base.OnActiveViewChanged(sender, e);
            ActiveView.AdjustColorsToSkins = true;
        }

        protected override InnerRichEditControl CreateInnerControl()
        {
            return new SimpleInnerRichEditControl(this, DpiX, DpiY);
        }

        public DocumentationRichEditControl()
        {
            this.Loaded += OnLoaded;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first, so the padding is applied only on the first Loaded event.
            this.Loaded -= OnLoaded;
            base.Views.SimpleView.Padding = new Padding(4);
        }
    }
}
