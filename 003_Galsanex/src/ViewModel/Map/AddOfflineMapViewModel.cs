/*
 * The view model behind the add-offline-map screen offers lazily created commands to close it,
 * import a map file, open the offline maps folder, or start a region download. Each action except
 * close writes its choice to the Result of the AddOfflineMapMessage that showed the screen. Import
 * and download then hide that screen before handing off to the map. The map is read from that
 * message, so it is null until a message is attached.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using LorroMex.IO;
using LorroMex.Logging;
using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm.ViewModel;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using ILocations = Galsanex.Model.ILocations;

namespace Galsanex.ViewModel.Map;

public class AddOfflineMapViewModel : ScreenViewModel<AddOfflineMapMessage>
{
    private readonly IFilePickerService _filePickerService;
    private readonly IMapLayerService _layers;

    private AsyncCommand _closeCommand;
    private AsyncCommand _importMapFileCommand;
    private AsyncCommand _manageOfflineMapsCommand;
    private AsyncCommand _newOfflineMapCommand;

    /// <summary>
    /// Layers and the file picker throw on null; locations and logger are stored as given.
    /// </summary>
    public AddOfflineMapViewModel(IMapLayerService layers, ILocations locations, IFilePickerService filePickerService, ILogger logger)
    {
        _layers = layers ?? throw new ArgumentNullException(nameof(layers));
        _filePickerService = filePickerService ?? throw new ArgumentNullException(nameof(filePickerService));

        Locations = locations;
        Logger = logger;
    }

    /// <summary>
    /// Each command is built on first read and then reused, so bindings share one instance.
    /// </summary>
    public AsyncCommand CloseCommand => _closeCommand ??= new AsyncCommand(Close);

    public AsyncCommand ImportMapFileCommand => _importMapFileCommand ??= new AsyncCommand(ImportMapFile);

    public ILocations Locations { get; }

    public ILogger Logger { get; }

    public AsyncCommand ManageOfflineMapsCommand => _manageOfflineMapsCommand ??= new AsyncCommand(ManageMaps);

    public ISelectableLayerMapViewModel Map => Message?.Map;

    public AsyncCommand NewOfflineMapCommand => _newOfflineMapCommand ??= new AsyncCommand(ShowMapRegionDownload);

    private Task Close()
    {
        return Message.TryHide();
    }

    /// <summary>
    /// Import flow: pick a file, copy it in as a layer while a progress message shows, report
    /// failures as toasts, then hide the screen and offer the layer selector.
    /// </summary>
    private async Task ImportMapFile()
    {
        var importFile = await _filePickerService.PickFile("Offline Map", FilePickerFilter.MapBoxVectorTile);
        // A null pick means the user cancelled; nothing is shown, hidden or recorded.
        if (importFile == null)
        {
            return;
        }

        var importSuccessful = true;
        // The progress message is shown before the try so the finally block can hide it on every
        // path.
        var msg = await ProgressMessage.ShowAsync("Copying map...");
        
        try
        {
            using var stream = new FileStream((string)importFile, FileMode.Open, FileAccess.Read);
           // With autoRename off, a name clash with an existing layer ends in the
           // AlreadyExistsException handler instead of a renamed copy.
           await _layers.ImportOfflineLayer(importFile.Name, stream, autoRename: false).ConfigureAwait(false);
        }
        catch (AlreadyExistsException)
        {
            await ToastNotification.ShowError(string.Format(
                    CultureInfo.CurrentCulture, StringResources.OfflineLayerAlreadyExistsMessageFormat, importFile.Name), string.Empty);
            importSuccessful = false;
        }
        catch (NotSupportedMbTileImageFormatException)
        {
            await ToastNotification.ShowError("The tile image format is not supported", StringResources.NotSupportedCaption);
            importSuccessful = false;
        }
        catch (NotSupportedException)
        {
            await ToastNotification.ShowError(StringResources.UnsupportedOfflineLayerFile, StringResources.NotSupportedCaption);
            importSuccessful = false;
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to import offline map layer", ex);
            await ToastNotification.ShowError(ex.Message, "The offline layer import was unsuccessful");
            importSuccessful = false;
        }
        finally
        {
            await msg.Hide();
            // Map and Message are read into locals once so the steps below work on the same
            // references after the screen is hidden.
            var map = Map;
            var message = Message;
            if (message is not null)
            {
                // Any caught exception leaves Result as None; only a clean import records Import.
                message.Result = importSuccessful ? AddOfflineMapMessage.AddOfflineMapResult.Import : AddOfflineMapMessage.AddOfflineMapResult.None;
                await message.TryHide().ConfigureAwait(false);
            }

            if (importSuccessful)
            {
                try
                {
                    // Only editable maps get the layer selector; a failure here is just logged,
                    // since the import has already succeeded.
                    if (map is EditableMapViewModel editableMap)
                    {
                        await editableMap.ShowMapLayerSelector().ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to auto show the map layer selector after importing offline layer", ex);
                }
            }
        }
    }

    /// <summary>
    /// Result becomes Manage before the folder is opened, so it stays Manage even if StartProcess
    /// fails; this screen is not hidden.
    /// </summary>
    private async Task ManageMaps()
    {
        try
        {
            var dir = new DirectoryPath(Locations.OfflineLayersDirectory);
            dir.Touch();
            var message = Message;
            if (message is not null)
            {
                message.Result = AddOfflineMapMessage.AddOfflineMapResult.Manage;
            }
            await Locations.StartProcess((string)dir).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex.Message, ex);
            await UserNotification.ShowWarning("Failed to open offline maps directory", "Manage Maps Failed");
        }
       
    }

    /// <summary>
    /// Download is recorded and the screen hidden first; with no map, only the hide happens.
    /// </summary>
    private async Task ShowMapRegionDownload()
    {
        var map = Map;
        var message = Message;

        if (message is not null)
        {
            message.Result = AddOfflineMapMessage.AddOfflineMapResult.Download;
            await message.TryHide().ConfigureAwait(false);
        }

        if (map is not null)
        {
            await map.ShowBasemapDownloadOptions().ConfigureAwait(false);
        }
    }
}
