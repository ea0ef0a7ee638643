// Stand-in for the DevExpress rich text editor (DevExpress.Xpf.RichEdit, DevExpress.XtraRichEdit*):
// a control holding plain text with a caret, services and views. It has no layout engine: text is
// measured as a fixed grid of CharWidth x LineHeight cells.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit.Internal;
using DevExpress.XtraRichEdit.Model;

namespace DevExpress.XtraRichEdit
{
    public class BeforePagePaintEventArgs : EventArgs
    {
        public BeforePagePaintEventArgs(API.Layout.Canvas canvas) { Canvas = canvas; }
        public API.Layout.Canvas Canvas { get; }
    }
}

namespace DevExpress.XtraRichEdit.API.Layout
{
    /// <summary>The surface a page is painted on; the stand-in has no renderer behind it.</summary>
    public class Canvas
    {
    }
}

namespace DevExpress.XtraRichEdit.Commands
{
    public enum RichEditCommandId { None, InsertParagraph, InsertTab, Undo, Redo, Copy, Cut, Paste }
}

namespace DevExpress.XtraRichEdit.Services
{
    public interface ISyntaxHighlightService
    {
        void Execute();
        void ForceExecute();
    }

    public interface IRichEditCommandFactoryService
    {
        System.Windows.Input.ICommand CreateCommand(Commands.RichEditCommandId id);
    }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    public class DocumentPosition
    {
        readonly int position;
        public DocumentPosition(int position) { this.position = position; }
        public int ToInt() => position;
    }

    public class Document
    {
        string text = string.Empty;
        public string Text
        {
            get { return text; }
            set
            {
                text = value ?? string.Empty;
                if (CaretPosition.ToInt() > text.Length)
                    CaretPosition = CreatePosition(text.Length);
            }
        }
        public DocumentPosition CaretPosition { get; set; } = new DocumentPosition(0);
        public DocumentPosition CreatePosition(int position) => new DocumentPosition(Math.Max(0, Math.Min(position, text.Length)));
    }
}

namespace DevExpress.XtraRichEdit.Model
{
    public class DocumentModelAccessor
    {
        public DocumentModelAccessor(Document document) { Document = document; }
        public Document Document { get; }
    }
}

namespace DevExpress.XtraRichEdit.Internal
{
    public abstract class RichEditBrushBase
    {
    }

    public class InnerRichEditControl
    {
        public InnerRichEditControl(object owner, float dpiX, float dpiY)
        {
            Owner = owner;
            DpiX = dpiX;
            DpiY = dpiY;
        }
        public object Owner { get; }
        public float DpiX { get; }
        public float DpiY { get; }
    }
}

namespace DevExpress.Xpf.RichEdit
{
    public class RichEditBrush : RichEditBrushBase
    {
        public RichEditBrush(Color color) { Color = color; }
        public Color Color { get; }
    }

    public class RichEditView
    {
        public bool AdjustColorsToSkins { get; set; }
        public System.Windows.Forms.Padding Padding { get; set; }
    }

    public class RichEditViewRepository
    {
        public RichEditView SimpleView { get; } = new RichEditView();
    }

    public class PopupMenuShowingEventArgs : RoutedEventArgs
    {
        public PopupMenuShowingEventArgs(ContextMenu menu) { Menu = menu; }
        public ContextMenu Menu { get; }
    }

    public class RichEditControl : Control
    {
        public const int CharWidth = 8;
        public const int LineHeight = 16;

        readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public RichEditControl()
        {
            Document = new Document();
            Model = new DocumentModelAccessor(Document);
            InnerControl = CreateInnerControl();
            ActiveView = Views.SimpleView;
            OnActiveViewChanged(this, EventArgs.Empty);
        }

        public Document Document { get; }
        public DocumentModelAccessor Model { get; }
        protected InnerRichEditControl InnerControl { get; }
        public RichEditViewRepository Views { get; } = new RichEditViewRepository();
        public RichEditView ActiveView { get; private set; }
        public float DpiX => 96f;
        public float DpiY => 96f;
        public string Text
        {
            get { return Document.Text; }
            set { Document.Text = value; }
        }
        /// <summary>The text as RTF, converted through a WPF flow document (the stand-in keeps plain text only).</summary>
        public string RtfText
        {
            // Only the plain text goes through, so formatting set through RtfText is lost. The
            // real control keeps it.
            get
            {
                var document = new System.Windows.Documents.FlowDocument(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(Text)));
                var range = new System.Windows.Documents.TextRange(document.ContentStart, document.ContentEnd);
                using var stream = new System.IO.MemoryStream();
                range.Save(stream, DataFormats.Rtf);
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
            set
            {
                var document = new System.Windows.Documents.FlowDocument();
                var range = new System.Windows.Documents.TextRange(document.ContentStart, document.ContentEnd);
                if (!string.IsNullOrEmpty(value))
                    range.Load(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(value)), DataFormats.Rtf);
                Text = range.Text.TrimEnd('\r', '\n');
            }
        }
        /// <summary>The element that positions are measured on.</summary>
        public FrameworkElement Surface => this;
        public Brush AutoBackground => Background;

        protected virtual void OnActiveViewChanged(object sender, EventArgs e)
        {
        }

        protected virtual InnerRichEditControl CreateInnerControl()
        {
            return new InnerRichEditControl(this, DpiX, DpiY);
        }

        protected virtual void ClosePopups()
        {
            if (ContextMenu != null)
                ContextMenu.IsOpen = false;
        }

        public T GetService<T>() where T : class
        {
            return services.TryGetValue(typeof(T), out var service) ? (T)service : null;
        }
        public void AddService(Type serviceType, object service) => services[serviceType] = service;
        public void RemoveService(Type serviceType) => services.Remove(serviceType);

        public void Refresh() => InvalidateVisual();
        public void FocusKeyCodeTextBox() => Focus();

        public System.Drawing.Rectangle GetBoundsFromPosition(DocumentPosition position)
        {
            string text = Text;
            int offset = Math.Min(position.ToInt(), text.Length);
            int line = text.Take(offset).Count(c => c == '\n');
            int column = offset - (text.LastIndexOf('\n', Math.Max(0, offset - 1)) + 1);
            if (offset == 0) column = 0;
            return new System.Drawing.Rectangle(column * CharWidth, line * LineHeight, 1, LineHeight);
        }

        public System.Drawing.Rectangle GetLayoutLogicalBoundsFromPosition(DocumentPosition position) => GetBoundsFromPosition(position);

        public DocumentPosition GetPositionFromPoint(System.Drawing.PointF clientPoint)
        {
            string[] lines = Text.Split('\n');
            int line = Math.Max(0, Math.Min(lines.Length - 1, (int)(clientPoint.Y / LineHeight)));
            int offset = lines.Take(line).Sum(l => l.Length + 1);
            return Document.CreatePosition(offset + Math.Min(lines[line].Length, (int)Math.Round(clientPoint.X / CharWidth)));
        }

        public System.Drawing.Point PointToScreen(System.Drawing.Point clientPoint)
        {
            var point = PointToScreen(new Point(clientPoint.X, clientPoint.Y));
            return new System.Drawing.Point((int)point.X, (int)point.Y);
        }
    }
}

namespace DevExpress.Xpf.RichEdit.Localization
{
    public enum RichEditControlStringId { Error }

    public static class XpfRichEditLocalizer
    {
        /// <summary>
        /// This returns the enum member's name, not a localized message as DevExpress gives.
        /// </summary>
        public static string GetString(RichEditControlStringId id) => id.ToString();
    }
}
