/*
 * Shows export options as a popup and serves two view-model events: save requests get a file path,
 * finished exports open the platform share sheet. When the binding context changes, the handlers
 * move from the old view model to the new one.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Pages;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExportOptionsPage : PopupPage
    {
        private ExportOptionsViewModel _viewModel = default!;

        public ExportOptionsPage()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Detach from the previous view model first so its events stop reaching this page.
            if (_viewModel != null)
            {
                _viewModel.SaveFileClicked -= OnSaveClicked;
                _viewModel.ExportComplete -= OnExportComplete;
            }

            // A binding context of any other type leaves _viewModel null and no events attached.
            _viewModel = BindingContext as ExportOptionsViewModel;
            if (_viewModel != null)
            {
                _viewModel.SaveFileClicked += OnSaveClicked;
                _viewModel.ExportComplete += OnExportComplete;
            }
        }

        private async void OnExportComplete(object sender, BrowseFileEventArgs e)
        {
            await e.HandleAsync(() =>
            {
                // The share sheet gets the exported file's path and MIME type, titled from the
                // event.
                var request = new ShareFileRequest
                {
                    Title = e.Title,
                    File = new ShareFile(e.Filepath, e.MimeType)
                };

                return Xamarin.Essentials.Share.RequestAsync(request);
            })
            .ConfigureAwait(false);
        }

        private async void OnSaveClicked(object sender, BrowseFileEventArgs e)
        {
            await e.HandleAsync(() =>
            {
                return HandleSaveRequest(e);
            }).ConfigureAwait(false);
        }

        private Task HandleSaveRequest(BrowseFileEventArgs e)
        {
            // Only a null or empty path gets the default, e.g. FileName "report.pdf" becomes that
            // file inside ReportsDirectory.
            if (string.IsNullOrEmpty(e.Filepath))
            {
                e.Filepath = Path.Combine(_viewModel.Locations.ReportsDirectory, e.FileName);
            }

            return e.NotifyBrowseCompleteAsync(e.Filepath).AsTask();
        }
    }
}
