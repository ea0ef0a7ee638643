/*
 * Constructs the quick-report popup, turns off font drawing in the Excel exporter, and exposes one
 * lazily created AsyncCommand that runs the page's Export.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using Rg.Plugins.Popup.Pages;
using Galsanex.Data.Export;
using Galsanex.ViewModel;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [SuppressMessage("ReSharper", "AsyncVoidMethod")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GenerateQuickReportPage : PopupPage
    {
        private AsyncCommand _exportCommand;

        public GenerateQuickReportPage()
        {
            InitializeComponent();

            // A static setting, so it holds for every later Excel export in the process, not only
            // this page's.
            ExcelExporter.PlatformDoesNotSupportDrawingFonts = true;
        }

        public ICommand ExportCommand => _exportCommand ?? (_exportCommand = new AsyncCommand(Export));

        private GenerateQuickReportViewModel ViewModel => BindingContext as GenerateQuickReportViewModel;
    }
}
