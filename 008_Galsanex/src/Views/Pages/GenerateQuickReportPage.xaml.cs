/*
 * Runs the quick-report export from this popup and, in place of the view model's preview, offers
 * an action sheet to open, share or save the result. Export attaches a PreviewExport handler for
 * one run; that handler detaches itself and passes the sheet launch on as the event's work. Each
 * sheet item runs the view model's Export again with its own FinishExport handler attached just
 * for that run. That handler zips folder exports into a temp directory and hands the path to the
 * locations service, a save dialog or the share sheet.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using ICSharpCode.SharpZipLib.Zip;
using LorroMex.IO; using DorneBex.Core.IO;
using Mvvm.Core.Notification;
using Rg.Plugins.Popup.Pages;
using Galsanex.Data;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Storage;
using Galsanex.ViewModel;
using Galsanex.Views.Behaviors;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [SuppressMessage("ReSharper", "AsyncVoidMethod")]
    public partial class GenerateQuickReportPage : PopupPage
    {
        /// <summary>
        /// Zips a shapefile (or all-columns CSV) output folder into a new temp directory and returns the zip path. A
        /// trailing ".shp" is dropped from the name, so both "roads.shp" and "roads" give
        /// "roads.zip".
        /// </summary>
        private static string ZipDirectoryPath(string directoryPath)
        {
            var directoryName = directoryPath.EndsWith(".shp")
                ? Path.GetFileNameWithoutExtension(directoryPath)
                : Path.GetFileName(directoryPath);
            string zipFileName = $"{directoryName}.zip";
            
            // Each call gets a new temp directory, so zipping two folders of the same name gives
            // two zips instead of one overwriting the other.
            var tempDirectory = TempDirectory.Create();
            FilePath localFile = tempDirectory.Directory.CombineWithFilePath(zipFileName);

            var fastZip = new FastZip();
            // Recurses into subfolders, and the filter ".*" is a regular expression matching every
            // file name; the zip lies outside the source folder, so it never contains itself.
            fastZip.CreateZip((string)localFile, directoryPath, true, ".*");

            return (string)localFile;
        }

        /// <summary>A shapefile's or an all-columns CSV's export is a folder, handed on as its zip.</summary>
        private bool IsFolderExport(string path) => ViewModel.ExportFormat == FileFormats.Shape || Directory.Exists(path);

        private async Task LaunchActionSheet()
        {
            var message = new ActionSheetMessage(
                new ActionSheetItem
                {
                    Icon = AppIcon.OpenBook,
                    Command = new AsyncCommand(Open),
                    Label = StringResources.Open
                },
                new ActionSheetItem
                {
                    Icon = AppIcon.Share,
                    Command = new AsyncCommand(Share),
                    Label = StringResources.Share
                },
                new ActionSheetItem
                {
                    Icon = AppIcon.Save,
                    Command = new AsyncCommand(Save),
                    Label = StringResources.SaveFile
                });
            // The page appears again when the sheet closes; it keeps its state, as around the
            // wizard's own popups, so the export the sheet's item runs finds its format and step.
            ViewModel.SkipReload = true;
            await message.Show().ConfigureAwait(false);
        }

        private async Task Export()
        {
            // Read once so the finally block removes the handler from the same view model it was
            // added to, even if the binding context changes meanwhile.
            var viewModel = ViewModel;
            if (viewModel == null)
            {
                return;
            }

            try
            {
                viewModel.PreviewExport += HandlePreviewExport;

                await viewModel.Export().ConfigureAwait(false);
            }
            finally
            {
                // Runs even when Export throws, and is harmless if the handler already removed
                // itself, since removing an absent delegate does nothing.
                viewModel.PreviewExport -= HandlePreviewExport;
            }
        }

        private void HandlePreviewExport(object s, HandledEventArgs args)
        {
            // Detaching at the first raise means the sheet opens at most once per export.
            ViewModel.PreviewExport -= HandlePreviewExport;

            args.Handled = true;
            args.AddHandlingTask(LaunchActionSheet);
        }

        private async Task Open()
        {
            // Folder exports are zipped before opening; HandleOpen leaves other formats to the
            // view model's own open.
            ViewModel.FinishExport += HandleOpen;

            try
            {
                // A second, full export run; HandleOpen hears only this run's FinishExport because
                // it is attached for exactly this call.
                await ViewModel.Export();
            }
            finally
            {
                ViewModel.FinishExport -= HandleOpen;
            }
        }

        private async Task Save()
        {
            // Only the concrete Locations type has the SaveFile that HandleSave calls; with any
            // other Locations the save item does nothing.
            Locations locations = ViewModel.Locations as Locations;
            if (locations != null)
            {
                ViewModel.FinishExport += HandleSave;

                try
                {
                    await ViewModel.Export();
                }
                finally
                {
                    ViewModel.FinishExport -= HandleSave;
                }
            }
        }

        private async Task Share()
        {
            ViewModel.FinishExport += HandleShare;

            try
            {
                await ViewModel.Export();
            }
            finally
            {
                ViewModel.FinishExport -= HandleShare;
            }
        }

        private async void HandleOpen(object o, BrowseFileEventArgs args) =>
            await args.HandleAsync(async () =>
            {
                if (!IsFolderExport(args.Filepath))
                {
                    return;
                }
                args.Handled = true;

                // Opens the zip, not the folder: a "roads.shp" folder is opened as "roads.zip".
                await ViewModel.Locations.StartProcess(ZipDirectoryPath(args.Filepath));

                ViewModel.Logger.Info("Finished open request");
            }).ConfigureAwait(false);

        private async void HandleSave(object o, BrowseFileEventArgs args) =>
            await args.HandleAsync(async () =>
            {
                // Set for every format, since each file is saved here: folders as their zip,
                // single files as they are.
                args.Handled = true;
                var filePath = IsFolderExport(args.Filepath) ? ZipDirectoryPath(args.Filepath) : args.Filepath;

                var fileSaved = await ((Locations) ViewModel.Locations).SaveFile(filePath);
                // SaveFile gives false when nothing was saved, and then no toast is shown.
                if (fileSaved)
                {
                    await ToastNotification.ShowSuccess($"{Path.GetFileName(filePath)} was saved.", "File Saved");
                }
            }).ConfigureAwait(false);

        private async void HandleShare(object o, BrowseFileEventArgs args) =>
            await args.HandleAsync(async () =>
            {
                args.Handled = true;

                var filePath = IsFolderExport(args.Filepath)
                    ? ZipDirectoryPath(args.Filepath)
                    : args.Filepath;
                // The title comes from the export path, the file and its MIME type from the shared
                // path: a "roads.shp" folder is titled "roads" and sent as "roads.zip".
                var settings = new ShareFileRequest(Path.GetFileNameWithoutExtension(args.Filepath),
                    new ShareFile(filePath, Path.GetExtension(filePath).ToMimeType()));
                // Started on the main thread, since the thread that raised FinishExport need not
                // be the UI thread.
                await MainThread.InvokeOnMainThreadAsync(() => Xamarin.Essentials.Share.RequestAsync(settings));

                ViewModel.Logger.Info("Finished share request");
            }).ConfigureAwait(false);
    }
}
