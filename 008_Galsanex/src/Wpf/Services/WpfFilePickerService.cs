/*
 * Shows the open-file, save-file and folder dialogs through one shared runner that goes through
 * the application's InvokeOnUIAsync, shows a progress message, picks an owner window, logs
 * diagnostics and returns the chosen path. The progress message is hidden whatever happens, and
 * both cancellation and dialog errors come back as null, so callers cannot tell them apart.
 */
#region

using System;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using DorneBex.Core.IO;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Win32;
using Galsanex.Services;

#endregion

namespace Galsanex.Wpf.Services;

public sealed class WpfFilePickerService : IFilePickerService
{
    private readonly System.IApplication _application;

    public WpfFilePickerService(System.IApplication application)
    {
        _application = application;
    }

    public Task<FilePath> PickFile(string pickerTitle, params FilePickerFilter[] filters)
    {
        return RunPickerAsync("FileOpenPicker", owner =>
        {
            var dialog = new OpenFileDialog
            {
                Title = pickerTitle,
                Filter = BuildFilterString(filters),
                CheckFileExists = true,
                Multiselect = false,
            };
            // ShowDialog returns true only when the user confirms; cancelling gives null here.
            return ShowOwned(dialog, owner) == true ? new FilePath(dialog.FileName) : null;
        });
    }

    public Task<FilePath> SelectOutputFile(string suggestedFileName, params FilePickerFilter[] filters)
    {
        return RunPickerAsync("FileSavePicker", owner =>
        {
            var dialog = new SaveFileDialog
            {
                FileName = suggestedFileName,
                Filter = BuildFilterString(filters),
                AddExtension = true,
                OverwritePrompt = true,
            };

            // The first extension of the first concrete filter becomes the default; with no
            // concrete filter DefaultExt keeps the dialog's own default.
            var defaultExt = GetConcreteFilters(filters).SelectMany(f => f.Extensions).FirstOrDefault();
            if (defaultExt != null)
            {
                dialog.DefaultExt = defaultExt;
            }

            return ShowOwned(dialog, owner) == true ? new FilePath(dialog.FileName) : null;
        });
    }

    public Task<DirectoryPath> SelectDirectory(string suggestedDirectoryName)
    {
        return RunPickerAsync("FolderPicker", owner =>
        {
            var dialog = new OpenFolderDialog
            {
                Multiselect = false,
            };

            return ShowOwned(dialog, owner) == true ? new DirectoryPath(dialog.FolderName) : null;
        });
    }

    // Prefer the active window (which is what the user currently sees); fall back to MainWindow.
    private Task<TResult> RunPickerAsync<TResult>(string pickerType, Func<Window, TResult> showDialog)
        where TResult : class
    {
        return _application.InvokeOnUIAsync<TResult>(async () =>
        {
            var messageHandle = await ProgressMessage.ShowAsync(null, null, !WorkingMessage.IsWorking);
            // Declared outside the inner try so the catch can log whatever was resolved before a
            // failure; ownerSource stays "unresolved" if ResolveOwner itself throws.
            Window owner = null;
            var ownerSource = "unresolved";
            var elevated = false;
            try
            {
                try
                {
                    owner = ResolveOwner(out ownerSource);

                    elevated = IsProcessElevated();
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(App.Logger, "Showing {PickerType}. OSVersion={OSVersion}, Elevated={Elevated}, Owner={OwnerSource} '{OwnerTitle}'",
                        pickerType, Environment.OSVersion.Version, elevated, ownerSource, owner?.Title);

                    return showDialog(owner);
                }
                catch (Exception ex)
                {
                    LogPickerError(ex, pickerType, ownerSource, owner, elevated);
                    return null;
                }
            }
            finally
            {
                // Runs after both a result and a caught error, so the progress message shown above
                // does not stay on screen.
                await messageHandle.TryHide();
            }
        });
    }

    private static bool? ShowOwned(CommonDialog dialog, Window owner)
    {
        // When no owner was found, for example MainWindow.Main is null, the dialog opens unowned
        // instead.
        return owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
    }

    private static FilePickerFilter[] GetConcreteFilters(FilePickerFilter[] filters)
    {
        // Drops filters with no extensions or with any wildcard extension, so only concrete ones
        // reach the filter string and DefaultExt.
        return filters
            .Where(f => f.Extensions.Count > 0 && !f.Extensions.Any(e => e.Contains('*')))
            .ToArray();
    }

    internal static string BuildFilterString(FilePickerFilter[] filters)
    {
        var parts = GetConcreteFilters(filters)
            .Select(f =>
            {
                // Extensions are expected without a leading dot and are de-duplicated: Name
                // "Images" with png, jpg, png gives "Images (*.png;*.jpg)|*.png;*.jpg".
                var exts = string.Join(";", f.Extensions.Distinct().Select(e => "*." + e));
                return $"{f.Name} ({exts})|{exts}";
            })
            .ToList();
        // With no concrete filter the dialog gets a single all-files entry instead of an empty
        // filter string.
        return parts.Count > 0 ? string.Join("|", parts) : "All Files (*.*)|*.*";
    }

    private static Window ResolveOwner(out string ownerSource)
    {
        // A null Application.Current or no active window both fall through to MainWindow.Main, and
        // the chosen source is reported for the log.
        var fromActive = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        if (fromActive != null)
        {
            ownerSource = "active";
            return fromActive;
        }
        ownerSource = "MainWindow";
        return MainWindow.Main;
    }

    private static bool IsProcessElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Checks the current Windows identity against the built-in Administrator role; the result
        // only appears in log lines.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static void LogPickerError(Exception ex, string pickerType, string ownerSource, Window owner, bool elevated)
    {
        // HResult is written as eight hex digits, so -2147467259 appears as 0x80004005; the inner
        // exception's full text is appended when present.
        Microsoft.Extensions.Logging.LoggerExtensions.LogError(App.Logger, ex, "{PickerType} failed. Owner={OwnerSource} '{OwnerTitle}', HResult=0x{HResult:X8}, OSVersion={OSVersion}, Elevated={Elevated}, Inner={Inner}",
            pickerType, ownerSource, owner?.Title, ex.HResult, Environment.OSVersion.Version, elevated, ex.InnerException?.ToString());
    }
}
