// Stand-in for DevExpress reporting and printing (DevExpress.XtraReports*, DevExpress.XtraPrinting*,
// DevExpress.Drawing.Printing, DevExpress.Xpf.Printing, DevExpress.Xpf.DocumentViewer). It has no
// layout or rendering engine: a report's document is the list of its controls' texts, and the PDF
// export writes those texts as lines of a plain one-page PDF.
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports;
using Color = System.Drawing.Color;
using TextAlignment = DevExpress.XtraPrinting.TextAlignment;
using Point = System.Drawing.Point;
using PointF = System.Drawing.PointF;

namespace DevExpress.Drawing.Printing
{
    public enum DXPaperKind { Letter, Legal, A4, A3, Custom }
}

namespace DevExpress.XtraPrinting.Native
{
    /// <summary>The document a report builds: one line per control text, in tree order.</summary>
    public class PrintingDocument
    {
        /// <summary>
        /// Nothing in this stub reads AutoFitToPagesWidth, so setting it does not scale the output
        /// as it does in DevExpress.
        /// </summary>
        public int AutoFitToPagesWidth { get; set; }
        public List<string> Lines { get; } = new List<string>();
    }
}

namespace DevExpress.XtraPrinting
{
    using DevExpress.XtraPrinting.Native;

    public enum TextAlignment { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

    public enum SaveMode { UsingSaveFileDialog, UsingDefaultPath }

    public class PrintPreviewExportOptions
    {
        public string DefaultFileName { get; set; } = "Document";
        public string DefaultDirectory { get; set; } = string.Empty;
        public SaveMode SaveMode { get; set; }
    }

    public class ExportOptions
    {
        public PrintPreviewExportOptions PrintPreview { get; } = new PrintPreviewExportOptions();
    }

    public class PdfExportOptions
    {
    }

    public class PrintingSystemBase
    {
        public PrintingDocument Document { get; } = new PrintingDocument();
    }
}

namespace DevExpress.XtraReports
{
    public interface IReport
    {
        PrintingSystemBase PrintingSystem { get; }
        ExportOptions ExportOptions { get; }
        void CreateDocument();
        void ExportToPdf(string path, PdfExportOptions options);
    }
}

namespace DevExpress.XtraReports.UI
{
    public enum PageBreak { None, BeforeBand, AfterBand, BeforeBandExceptFirstEntry, AfterBandExceptLastEntry }

    public class XRControlCollection : Collection<XRControl>
    {
        readonly XRControl owner;
        public XRControlCollection(XRControl owner) { this.owner = owner; }
        protected override void InsertItem(int index, XRControl item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }
    }

    /// <summary>A report element: position and size in report units, text and colors, child controls.</summary>
    public class XRControl : IDisposable
    {
        public XRControl() { Controls = new XRControlCollection(this); }
        public XRControlCollection Controls { get; }
        public XRControl Parent { get; internal set; }
        public string Name { get; set; }
        public virtual string Text { get; set; }
        public bool Visible { get; set; } = true;
        public bool CanShrink { get; set; }
        public float WidthF { get; set; }
        public float HeightF { get; set; }
        public PointF LocationF { get; set; }
        public Point Location
        {
            get { return Point.Round(LocationF); }
            set { LocationF = value; }
        }
        public Color BackColor { get; set; } = Color.Transparent;
        public Color ForeColor { get; set; } = Color.Black;
        public TextAlignment TextAlignment { get; set; } = TextAlignment.TopLeft;

        internal virtual IEnumerable<XRControl> Children => Controls;

        public virtual void Dispose()
        {
            foreach (var control in Children.ToList())
                control.Dispose();
        }
    }

    public class XRLabel : XRControl { }
    public class XRPageInfo : XRLabel { }
    public class XRTableCell : XRLabel { }
    public class XRTableRow : XRControl { }
    public class XRTable : XRControl { }
    public class XRPictureBox : XRControl
    {
        public System.Drawing.Image Image { get; set; }
    }

    public class BandCollection : Collection<Band>
    {
    }

    public class Band : XRControl
    {
        public PageBreak PageBreak { get; set; }
        public bool KeepTogether { get; set; }
    }

    public class DetailBand : Band { }

    public class PageFooterBand : Band { }

    public class GroupHeaderBand : Band
    {
        public bool RepeatEveryPage { get; set; }
    }

    public class DetailReportBand : Band
    {
        public BandCollection Bands { get; } = new BandCollection();
        internal override IEnumerable<XRControl> Children => Controls.Concat(Bands);
    }

    public class XtraReport : Band, IReport
    {
        public BandCollection Bands { get; } = new BandCollection();
        /// <summary>
        /// PaperKind is only stored here. Setting it to A4 or Legal leaves PageWidth and PageHeight
        /// at their Letter values, whereas in DevExpress the paper kind sets the page size.
        /// </summary>
        public DevExpress.Drawing.Printing.DXPaperKind PaperKind { get; set; } = DevExpress.Drawing.Printing.DXPaperKind.Letter;
        public int PageWidth { get; set; } = 850;
        public int PageHeight { get; set; } = 1100;
        public bool Landscape { get; set; }
        public ExportOptions ExportOptions { get; } = new ExportOptions();
        public PrintingSystemBase PrintingSystem { get; } = new PrintingSystemBase();

        internal override IEnumerable<XRControl> Children => Controls.Concat(Bands);

        public void CreateDocument() => CreateDocument(false);

        /// <summary>Collects the visible texts of the report's controls and bands into the document.</summary>
        public void CreateDocument(bool buildPagesInBackground)
        {
            // buildPagesInBackground is ignored and the lines are always collected synchronously,
            // whereas in DevExpress passing true lets the pages be built in the background.
            var lines = PrintingSystem.Document.Lines;
            lines.Clear();
            void Collect(XRControl control)
            {
                if (!control.Visible) return;
                if (!string.IsNullOrEmpty(control.Text)) lines.Add(control.Text);
                foreach (var child in control.Children) Collect(child);
            }
            foreach (var child in Children) Collect(child);
        }

        /// <summary>Writes the document's lines to a one-page PDF (Helvetica 10 pt, top-down).</summary>
        public void ExportToPdf(string path, PdfExportOptions options)
        {
            // The options argument is never read, so none of the DevExpress PDF export settings
            // take effect. A document that already has lines is exported as it is, even if the
            // report changed after CreateDocument ran.
            if (PrintingSystem.Document.Lines.Count == 0)
                CreateDocument();
            float width = Landscape ? PageHeight : PageWidth, height = Landscape ? PageWidth : PageHeight;
            // Report units are hundredths of an inch; PDF units are points (1/72 inch).
            float w = width * 0.72f, h = height * 0.72f;
            var content = new StringBuilder("BT /F1 10 Tf 36 " + (h - 36).ToString(System.Globalization.CultureInfo.InvariantCulture) + " Td 12 TL\n");
            // Lines are never wrapped or carried onto a second page. With the 12 pt leading, text
            // past the bottom edge (about 87 lines on a portrait Letter page) falls outside the
            // page, whereas DevExpress paginates the report.
            foreach (var line in PrintingSystem.Document.Lines)
                content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", "").Replace("\n", " ")).Append(") Tj T*\n");
            content.Append("ET");
            string stream = content.ToString();
            var objects = new[] {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>", w, h),
                "<< /Length " + Encoding.Latin1.GetByteCount(stream) + " >>\nstream\n" + stream + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // Encoding.Latin1 replaces every character outside Latin-1 with '?', so such text
            // comes out as question marks, unlike the DevExpress export.
            System.IO.File.WriteAllBytes(path, Encoding.Latin1.GetBytes(pdf.ToString()));
        }
    }
}

namespace DevExpress.Xpf.DocumentViewer
{
    using DevExpress.Xpf.Bars;

    public enum CursorModeType { SelectTool, HandTool, MarqueeZoom }

    /// <summary>The viewer's commands and the changes to apply to its ribbon.</summary>
    public class CommandProvider
    {
        public ObservableCollection<IControllerAction> RibbonActions { get; } = new ObservableCollection<IControllerAction>();
    }

    public class DocumentViewerControl : Control
    {
        public static readonly DependencyProperty DocumentSourceProperty = DependencyProperty.Register(nameof(DocumentSource), typeof(object), typeof(DocumentViewerControl), new PropertyMetadata(null));
        public object DocumentSource
        {
            get { return GetValue(DocumentSourceProperty); }
            set { SetValue(DocumentSourceProperty, value); }
        }
        public CursorModeType CursorMode { get; set; }
        public CommandProvider ActualCommandProvider { get; } = new CommandProvider();
    }
}

namespace DevExpress.Xpf.Printing
{
    using DevExpress.Mvvm;
    using DevExpress.Xpf.DocumentViewer;

    /// <summary>A viewer for reports: PageSetupCommand runs PageSetup, ExportCommand exports to a format ("Pdf").</summary>
    public class DocumentPreviewControl : DocumentViewerControl
    {
        public DocumentPreviewControl()
        {
            PageSetupCommand = new DelegateCommand(PageSetup);
            ExportCommand = new DelegateCommand<object>(Export);
        }

        public ICommand PageSetupCommand { get; }
        public ICommand ExportCommand { get; }

        /// <summary>The stand-in has no page setup dialog of its own; derived viewers show theirs.</summary>
        protected virtual void PageSetup()
        {
        }

        void Export(object format)
        {
            // Only the "Pdf" format (case-insensitive) does anything. Any other format, or a
            // DocumentSource that is not an IReport, returns without exporting, while the
            // DevExpress preview also exports to other formats.
            if (DocumentSource is not IReport report || !string.Equals(Convert.ToString(format), "Pdf", StringComparison.OrdinalIgnoreCase))
                return;
            var options = report.ExportOptions.PrintPreview;
            string path = System.IO.Path.Combine(options.DefaultDirectory ?? string.Empty, options.DefaultFileName + ".pdf");
            if (options.SaveMode == SaveMode.UsingSaveFileDialog)
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { FileName = options.DefaultFileName, DefaultExt = ".pdf", Filter = "PDF|*.pdf" };
                if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                    return;
                path = dialog.FileName;
            }
            report.ExportToPdf(path, new PdfExportOptions());
        }
    }

    public static class PrintHelper
    {
        /// <summary>Opens a window that previews the report, owned by the owner's window.</summary>
        public static void ShowPrintPreview(FrameworkElement owner, IReport report)
        {
            report.CreateDocument();
            var window = new Window
            {
                Owner = owner == null ? null : Window.GetWindow(owner),
                Content = new DocumentPreviewControl { DocumentSource = report },
            };
            window.Show();
        }
    }
}
