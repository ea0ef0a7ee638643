/*
 * Shares exported template files through the platform share sheet and deletes them later. Once the
 * binding context is a TemplateManagerViewModel, the page listens for its export and cleaned
 * events. Each export records the file path and opens a share request on the main thread. The
 * recorded files are deleted when the view model signals cleanup or when the page is bound to a
 * different context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemplateManagerPage : ContentPageWithSearch
    {
        /// <summary>
        /// Paths of shared files waiting to be deleted; null until the first export.
        /// </summary>
        private List<string> _cleanupFiles;

        public TemplateManagerPage()
        {
            InitializeComponent();
        }

        public TemplateManagerViewModel ViewModel { get; private set; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Unsubscribes from the previous view model first, so its events no longer reach this
            // page.
            if (ViewModel != null)
            {
                ViewModel.ExportComplete -= OnExportReady;
                ViewModel.Cleaned -= OnViewModelCleaned;
                if (BindingContext == null || BindingContext != ViewModel)
                    Cleanup();
            }

            ViewModel = BindingContext as TemplateManagerViewModel;
            if (ViewModel != null)
            {
                ViewModel.ExportComplete += OnExportReady;
                ViewModel.Cleaned += OnViewModelCleaned;
            }
        }

        private void OnViewModelCleaned(object sender, EventArgs e)
        {
            Cleanup();
        }

        private void Cleanup()
        {
            if (_cleanupFiles == null)
                return;

            foreach (string file in _cleanupFiles)
            {
                try
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop goes on, so one file that cannot be deleted
                    // does not block the rest.
                    if (Application.Current is App app)
                        app.Logger.Error("Failed to cleanup template file", ex);
                }
            }
        }

        private async void OnExportReady(object sender, BrowseFileEventArgs e)
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread.
            await e.HandleAsync(() => ShowShareOptions(e)).ConfigureAwait(false);
        }

        private Task ShowShareOptions(BrowseFileEventArgs e)
        {
            if (_cleanupFiles == null)
                _cleanupFiles = new List<string>();

            // Sharing the same path again does not add a duplicate entry.
            if (!_cleanupFiles.Contains(e.Filepath))
                _cleanupFiles.Add(e.Filepath);

            var request = new ShareFileRequest
            {
                Title = e.Title,
                File = new ShareFile(e.Filepath, e.MimeType)
            };

            // The share sheet is UI, so the request is sent to the main thread.
            return MainThread.InvokeOnMainThreadAsync(() => Share.RequestAsync(request));
        }
    }
}
