/*
 * Backs the import screen opened by ImportLayerMessage, exposing lazily created commands that go
 * back, cancel, start the import service's record-type flow, or import a reference layer into the
 * message's map. Each command works through the owning Message: cancel hides it, the record-type
 * flow hides it before showing the chosen import screen, and reference-layer import also writes
 * the outcome to Message.Result so whoever opened the screen can read it afterwards. Only the
 * application and file picker are checked; a null for either throws ArgumentNullException at
 * construction.
 */
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Services;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map;
using Galsanex.ViewModel;
using System.Net.Http;
using static Galsanex.ViewModel.Map.ImportLayerMessage;

namespace Galsanex.ViewModel.Map;

public class ImportLayerViewModel :
    ScreenViewModel<ImportLayerMessage>
{
    private readonly IApplication _application;
    private readonly IFilePickerService _filePicker;
    private readonly IImportService _importService;
    private readonly IReferenceLayerManager _referenceLayerManager;
    private AsyncRelayCommand? _backCommand;
    private AsyncRelayCommand? _cancelCommand;
    private AsyncRelayCommand? _importRecordTypeCommand;
    private AsyncRelayCommand? _importReferenceLayerCommand;
    private bool _isBackButtonVisible;

    /// <inheritdoc />
    public ImportLayerViewModel(
        IApplication application,
        IDataStorage storage,
        IFilePickerService filePicker,
        IImportService importService,
        IReferenceLayerManager referenceLayerManager,
        ILogger logger) : base(logger)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
        _filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
        _importService = importService;
        _referenceLayerManager = referenceLayerManager;
        Storage = storage;
    }

    /// <summary>
    /// Each command is created on first access and then cached, so every binding sees the same
    /// instance.
    /// </summary>
    public AsyncRelayCommand BackCommand => _backCommand ??= new AsyncRelayCommand(GoBack);

    public AsyncRelayCommand CancelCommand => _cancelCommand ??= new AsyncRelayCommand(Cancel);

    public AsyncRelayCommand ImportRecordTypeCommand => _importRecordTypeCommand ??= new AsyncRelayCommand(ImportRecordType);

    public AsyncRelayCommand ImportReferenceLayerCommand => _importReferenceLayerCommand ??= new AsyncRelayCommand(ImportReferenceLayer);

    public bool IsBackButtonVisible
    {
        get => _isBackButtonVisible;
        set => SetProperty(ref _isBackButtonVisible, value);
    }

    public IDataStorage Storage { get; }

    private Task Cancel()
    {
        // Hides the screen without touching Message.Result, so it keeps its current value, None
        // unless an import set it.
        return Message.Hide();
    }

    private async Task GoBack()
    {
        await OnNavigateBack(new BackNavigationArgs());
    }

    private async Task ImportRecordType()
    {
        // A null message leaves this screen open and shows nothing else.
        var importMessage = await _importService.FlowSelector.GetImportMessage().ConfigureAwait(false);

        if (importMessage is not null)
        {
            // Hides this screen first, then shows the import screen.
            await Message.TryHide().ConfigureAwait(false);
            await importMessage.Show().ConfigureAwait(false);
        }
    }

    private async Task ImportReferenceLayer()
    {
        // Map and message are read before the await, so the result below is written to the message
        // that started the import.
        var map = Message.Map;
        var message = Message;

        var imported = await _referenceLayerManager.ImportReferenceLayer(map);

        if (message is not null)
        {
            // A failed import writes None, replacing any earlier value.
            message.Result = imported ? AddOfflineMapResult.Import : AddOfflineMapResult.None;

            // If there's a message to close, close it
            if (imported)
            {
                // When nothing was imported the screen stays open so the user can try again.
                await message.TryHide().ConfigureAwait(false);
            }
        }
    }
}
