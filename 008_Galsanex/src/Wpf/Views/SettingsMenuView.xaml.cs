/*
 * Lets the user pick custom folders for project databases and user documents, and optionally move
 * existing data into them before saving the choice to the application's user settings. The two
 * path text boxes are the shared state: LoadSettings fills them from the saved settings, the
 * browse handlers overwrite them, and the save flow reads them back. Saving runs as a chain: a
 * warning dialog, then UpdateCustomDirectoryPaths checks the folders and asks the view model to
 * confirm closing the project. If the folders differ from the current ones, the user chooses
 * whether to migrate first; otherwise the paths are saved directly. MigrateData runs on a worker
 * thread and saves the paths only when every copy and move succeeds.
 */
using DevExpress.Xpf.Editors;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Windows.Input;
using Galsanex.Wpf.Properties;
using Galsanex.Model;
using Galsanex.Services;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Mvvm.Core.Notification;
using DorneBex.Wpf;
using System.Windows.Controls.Primitives;
using Galsanex.ViewModel;
using AsyncAwaitBestPractices;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(SettingsMenuViewModel))]
    public partial class SettingsMenuView : UserControl, IView<SettingsMenuViewModel>
    {
        public SettingsMenuView()
        {
            InitializeComponent();
            // The key handler is attached only when a main window exists; otherwise the view
            // builds without it.
            if (MainWindow.Main != null)
            {
                MainWindow.Main.PreviewKeyDown += OnWindowKeyDown;
            }
            // The text boxes are filled on Loaded rather than in the constructor, so they pick up
            // the current settings each time the view loads.
            Loaded += OnLoad;
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            LoadSettings();
        }

        /// <summary>
        /// Shows the saved setting values, not the locations ILocations resolves, so a folder that
        /// was never customised shows the stored value as is.
        /// </summary>
        private void LoadSettings()
        {
            ProjectsPathTextBox.Text = Settings.Default.ProjectDatabasesPath;
            DocumentsTextBox.Text = Settings.Default.LocalUserDataPath;
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Shows a progress message, then exports and saves the template on a worker thread. It
        /// opens the folder holding the saved file and shows a success toast naming it. Does
        /// nothing when the DataContext is not a SettingsMenuViewModel.
        /// </summary>
        private async void ExportTemplate()
        {
            var vm = DataContext as SettingsMenuViewModel;
            if (vm != null)
            {
                var msg = await ProgressMessage.ShowAsync().ConfigureAwait(false);
                await Task.Run(async () =>
                {
                    var template = await vm.Storage.ExportTemplate();
                    string saveFile = await template.SaveFile(App.Ioc.Get<ILocations>());
                    // UseShellExecute must be true for Process.Start to open a folder path in the
                    // system file browser rather than try to run it as a program.
                    Process.Start(new ProcessStartInfo(Path.GetDirectoryName(saveFile)) { UseShellExecute = true });
                    await ToastNotification.ShowSuccess(string.Format(StringResources.Settings_ExportSuccess, saveFile));
                });

                await msg.Hide();
            }
        }

        private void ToggleAdvancedSettings(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it with true treats both null and false
            // as unchecked, which shows the menu again.
            if (AdvancedButton.IsChecked == true)
            {
                MenuItemsControl.Visibility = Visibility.Collapsed;
                AdvancedSettingsPanel.Visibility = Visibility.Visible;
            }
            else
            {
                MenuItemsControl.Visibility = Visibility.Visible;
                AdvancedSettingsPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void OnBrowseProjectsFolderClick(object sender, RoutedEventArgs e)
        {
            using (var fileDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                var locations = App.Ioc.Get<ILocations>();
                // The dialog opens at the folder ILocations currently resolves, not at the text
                // box value; cancelling leaves the text box unchanged.
                fileDialog.SelectedPath = locations.LocalUserProjectDatabasesRoot;
                var result = fileDialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    ProjectsPathTextBox.Text = fileDialog.SelectedPath;
                }
            }
        }

        private void OnBrowseDocumentsFolder(object sender, RoutedEventArgs e)
        {
            using (var fileDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                var locations = App.Ioc.Get<ILocations>();
                // As for the projects folder, the dialog starts at the current documents root, and
                // only an OK result copies the chosen path into the text box.
                fileDialog.SelectedPath = locations.LocalUserAppDocumentsRoot;
                var result = fileDialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    DocumentsTextBox.Text = fileDialog.SelectedPath;
                }
            }
        }

        private async void OnSaveAdvancedSettingsClick(object sender, RoutedEventArgs e)
        {
            // Stops only when both boxes are blank; a single blank box is passed on and saved as
            // blank.
            if (string.IsNullOrWhiteSpace(ProjectsPathTextBox.Text) && string.IsNullOrWhiteSpace(DocumentsTextBox.Text))
            {
                return;
            }

            await UserNotification.ShowWarning(
                StringResources.Settings_AdvancedSettings_Warning,
                StringResources.Settings_AdvancedSettings_Title,
                NotificationAction.ForAction(UpdateCustomDirectoryPaths, StringResources.Dialog_Save, autoDismiss: true),
                NotificationAction.NoOp(StringResources.Dialog_Cancel)
            );

            // Recorded once the warning call returns, without checking which action the user
            // picked.
            AnalyticsWrapper.TrackEvent("Custom Directory Paths");
        }

        private async Task UpdateCustomDirectoryPaths()
        {
            var locations = App.Ioc.Get<ILocations>();

            // Both paths are read here, on the calling thread, so later steps and the worker
            // thread never touch the text boxes.
            var projectsPath = ProjectsPathTextBox.Text;
            var documentsPath = DocumentsTextBox.Text;

            // Validate directories
            if (!string.IsNullOrWhiteSpace(projectsPath) && !Directory.Exists(projectsPath))
            {
                UserNotification.ShowWarning(string.Format(StringResources.Settings_InvalidPathFormat, projectsPath), StringResources.Settings_InvalidSettings_Title).SafeFireAndForget();
                return;
            }
            if (!string.IsNullOrWhiteSpace(documentsPath) && !Directory.Exists(documentsPath))
            {
                UserNotification.ShowWarning(string.Format(StringResources.Settings_InvalidPathFormat, documentsPath), StringResources.Settings_InvalidSettings_Title).SafeFireAndForget();
                return;
            }

            // Validate project close
            var viewModel = DataContext as SettingsMenuViewModel;
            if (viewModel == null)
            {
                return;
            }

            // Work continues only when this confirmation returns true; false ends the save with
            // nothing changed.
            var shouldCancel = await viewModel.ProjectClosureConfirmation().ConfigureAwait(false);
            if (!shouldCancel)
            {
                return;
            }

            // Plain string comparison, so a change in case or a trailing separator still counts as
            // a new folder. A blank path also differs from the current root and brings up the
            // migrate prompt, though MigrateData then skips that side.
            if (locations.LocalUserProjectDatabasesRoot != projectsPath || locations.LocalUserAppDocumentsRoot != documentsPath)
            {
                UserNotification.ShowWarning(StringResources.Settings_MigrateData_Question, StringResources.Settings_MigrateData_Title, 
                    NotificationAction.ForAction(async () =>
                    {
                        var progress = await ProgressMessage.ShowAsync(StringResources.Settings_MigratingData);
                        try
                        {
                            // The paths are passed in as arguments, so the file work runs off the
                            // UI thread on values captured before the prompt. The finally block
                            // hides the progress message even when migration throws.
                            await Task.Run(() => MigrateData(projectsPath, documentsPath));
                        }
                        finally
                        {
                            await progress.Hide();
                        }
                    }, StringResources.Settings_MigrateData_Migrate, autoDismiss: true),
                    NotificationAction.ForAction(() => SaveUpdatedPathSettings(projectsPath, documentsPath), StringResources.Settings_MigrateData_DontMigrate, autoDismiss: true),
                    NotificationAction.NoOp(StringResources.Dialog_Cancel)
                ).SafeFireAndForget();
            }
            else
            {
                SaveUpdatedPathSettings(projectsPath, documentsPath);
            }
        }

        /// <summary>
        /// Project data is copied and left at the source, while document data is moved. Every
        /// failure is logged and counted, and the last failing path is kept for the error message.
        /// Settings are saved only if the count stays at zero, so a partial migration keeps the old
        /// paths.
        /// </summary>
        private void MigrateData(string projectsPath, string documentsPath)
        {
            var locations = App.Ioc.Get<ILocations>();
            var errorCount = 0;
            var pathWithIssue = (string)null;

            if (!string.IsNullOrWhiteSpace(projectsPath) && locations.LocalUserProjectDatabasesRoot != projectsPath)
            {
                App.Logger.LogInformation($"Copying project data from {locations.LocalUserProjectDatabasesRoot} to {projectsPath}");
                // Searches the whole tree and keeps only .db and .json files, so other files in
                // the project folder stay behind.
                var sourceFiles = Directory.EnumerateFiles(locations.LocalUserProjectDatabasesRoot, "*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".db") || f.EndsWith(".json"));
                foreach (var srcFile in sourceFiles)
                {
                    // Swaps the old root for the new one inside the full path. For example, with
                    // root C:\Data\Projects and new path D:\P, C:\Data\Projects\a\x.db becomes
                    // D:\P\a\x.db.
                    var destFile = srcFile.Replace(locations.LocalUserProjectDatabasesRoot, projectsPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                    App.Logger.LogInformation($"Copying file {srcFile} to {destFile}");
                    var success = false;
                    try
                    {
                        // Overwrite is allowed, so copying into a folder that already holds these
                        // files replaces them.
                        File.Copy(srcFile, destFile, true);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        App.Logger.LogError(ex, "Failed to copy project file for migration");
                        ++errorCount;
                        pathWithIssue = srcFile;
                    }

                    // Only registry files that copied successfully get their stored paths
                    // rewritten, and the edit is made in the copy at the destination.
                    if (success && srcFile.EndsWith("-db.json", StringComparison.Ordinal))
                    {
                        try
                        {
                            ProjectRegistry.UpdateProjectPathInRegister(destFile, locations.LocalUserProjectDatabasesRoot, projectsPath);
                        }
                        catch (Exception ex)
                        {
                            App.Logger.LogError(ex, "Failed to update project paths in registry file during migration");
                            ++errorCount;
                            pathWithIssue = destFile;
                        }
                    }
                }
                // Note: We don't delete the original folder in case they wish to choose the existing one at a later date.
            }
            if (!string.IsNullOrWhiteSpace(documentsPath) && locations.LocalUserAppDocumentsRoot != documentsPath)
            {
                App.Logger.LogInformation($"Migrating document data from {locations.LocalUserAppDocumentsRoot} to {documentsPath}");
                // Top-level files are moved one by one; File.Move fails if a file of the same name
                // already exists at the destination, which counts as an error and leaves that file
                // at the source.
                var rootFiles = Directory.GetFiles(locations.LocalUserAppDocumentsRoot);
                foreach (var srcFile in rootFiles)
                {
                    var destFile = Path.Combine(documentsPath, Path.GetFileName(srcFile));
                    App.Logger.LogInformation($"Moving file {srcFile} to {destFile}");
                    try
                    {
                        File.Move(srcFile, destFile);
                    }
                    catch (Exception ex)
                    {
                        App.Logger.LogError(ex, "Failed to move file for migration");
                        ++errorCount;
                        pathWithIssue = srcFile;
                    }
                }
                // Each top-level subfolder is moved as a whole when nothing of that name exists at
                // the destination; otherwise it is merged into the existing folder.
                var subDirs = Directory.GetDirectories(locations.LocalUserAppDocumentsRoot);
                foreach (var srcDir in subDirs)
                {
                    var destDir = Path.Combine(documentsPath, Path.GetFileName(srcDir));
                    App.Logger.LogInformation($"Moving directory {srcDir} to {destDir}");
                    try
                    {
                        if (Directory.Exists(destDir))
                        {
                            App.Logger.LogWarning($"{destDir} already exists");
                            if (!Directory.EnumerateFiles(destDir).Any()) // if there are no files in "Reports" directory anyway, delete it and move over
                            {
                                App.Logger.LogInformation($"No files exist in {destDir} so it will be deleted so {srcDir} can be moved there");
                                // This non-recursive delete throws if the existing folder still
                                // holds subfolders, even with no files. The outer catch then
                                // counts one error for the whole srcDir.
                                Directory.Delete(destDir);
                                Directory.Move(srcDir, destDir);
                            }
                            else
                            {
                                // The top-level files of srcDir are merged, then its subfolders
                                // are moved across. A subfolder that cannot be moved is counted as
                                // an error, and TryDeleteEmptyDirectory then leaves srcDir in place.
                                foreach (var file in Directory.EnumerateFiles(srcDir))
                                {
                                    var fileDest = Path.Combine(destDir, Path.GetFileName(file));
                                    App.Logger.LogInformation($"Moving file {file} to {destDir}");
                                    try
                                    {
                                        File.Move(file, fileDest);
                                    }
                                    catch (Exception ex)
                                    {
                                        App.Logger.LogError(ex, "Failed to move file for migration");
                                        ++errorCount;
                                        pathWithIssue = file;
                                    }
                                }
                                // The subfolder list is taken with ToList before any moves, so
                                // folders moved out during the loop do not change the sequence
                                // being walked.
                                foreach (var dir in Directory.EnumerateDirectories(srcDir).ToList())
                                {
                                    var dirDest = Path.Combine(destDir, Path.GetFileName(dir));
                                    App.Logger.LogInformation($"Moving directory {dir} to {dirDest}");
                                    try
                                    {
                                        Directory.Move(dir, dirDest);
                                    }
                                    catch (Exception ex)
                                    {
                                        App.Logger.LogError(ex, "Failed to move folder for migration");
                                        ++errorCount;
                                        pathWithIssue = dir;
                                    }
                                }
                                // Runs even after failures, since it deletes srcDir only once it
                                // is empty.
                                TryDeleteEmptyDirectory(srcDir);
                            }
                        }
                        else
                        {
                            Directory.Move(srcDir, destDir);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Logger.LogError(ex, "Failed to move folder for migration");
                        ++errorCount;
                        pathWithIssue = srcDir;
                    }
                }
            }

            // Example: with 12 files copied and one File.Move failure, errorCount is 1. The
            // settings stay unchanged and the error names that file, while the copies and moves
            // that did succeed remain at the new location.
            if (errorCount == 0)
            {
                SaveUpdatedPathSettings(projectsPath, documentsPath);
                ToastNotification.ShowSuccess(StringResources.Settings_MigrationComplete).SafeFireAndForget();
            }
            else
            {
                // Only the last failing path is reported, since each failure overwrites
                // pathWithIssue.
                UserNotification.ShowError(string.Format(StringResources.Settings_MigrationErrors, pathWithIssue), StringResources.Settings_MigrationError_Title).SafeFireAndForget();
            }
        }

        /// <summary>
        /// Removes a merged-out source folder only once it is empty. A failure here is only logged
        /// as a warning and does not add to errorCount, so it never blocks the settings from being
        /// saved.
        /// </summary>
        private static void TryDeleteEmptyDirectory(string directory)
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
                else
                {
                    App.Logger.LogWarning($"Source directory {directory} still has entries after migration; leaving it in place");
                }
            }
            catch (Exception ex)
            {
                App.Logger.LogWarning(ex, "Failed to remove emptied source directory after migration");
            }
        }

        /// <summary>
        /// Reached from three places: the end of a successful migration on the worker thread, the
        /// don't-migrate action, and the unchanged-path case. Either value may be blank.
        /// </summary>
        private static void SaveUpdatedPathSettings(string projectsPath, string documentsPath)
        {
            Settings.Default.ProjectDatabasesPath = projectsPath;
            Settings.Default.LocalUserDataPath = documentsPath;
            // Save writes the values to the user settings store so they last beyond this session.
            // The setters alone change them only in memory.
            Settings.Default.Save();

            ToastNotification.ShowSuccess(StringResources.Settings_PathsSaved).SafeFireAndForget();
        }

        private void OnResetDefaultsClick(object sender, RoutedEventArgs e)
        {
            // Clearing both settings to null removes the custom paths. Reloading then shows the
            // cleared values in the text boxes, and no data is moved back.
            Settings.Default.ProjectDatabasesPath = null;
            Settings.Default.LocalUserDataPath = null;
            Settings.Default.Save();
            LoadSettings();

            ToastNotification.ShowSuccess(StringResources.Settings_PathsReset).SafeFireAndForget();
        }
    }
}
