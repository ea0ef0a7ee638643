/*
 * Routes import requests to the matching import path. GetImportMessage builds a screen-change
 * message for an import and shows a mode selection dialog only when the mode or file is missing.
 * It then sends offline map layers to a progress message and everything else to an ImportMessage
 * with an auto or advanced flow. StartSharedImport handles a shared file: it requires Premium
 * access for files that are not project files, buffers unseekable JSON, sniffs JSON for GeoJSON,
 * then dispatches by extension and share action. Template and project import failures are logged
 * and shown as toast errors.
 */
using Galsanex.Services;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.Properties;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Galsanex.ViewModel;

public sealed class ImportFlowSelector : IImportFlowSelector
{
	private readonly ILogger _logger;
	private readonly IMapLayerService _mapLayerService;
	private readonly IProjectImportService _projectImportService;
	private readonly IUserAccessService _userAccessService;

	/// <summary>
	/// All four dependencies are required; a null argument throws ArgumentNullException.
	/// </summary>
	public ImportFlowSelector(IProjectImportService projectImportService, IMapLayerService mapLayerService, IUserAccessService userAccessService, ILogger logger)
	{
		this._projectImportService = projectImportService ?? throw new ArgumentNullException(nameof(projectImportService));
		this._mapLayerService = mapLayerService ?? throw new ArgumentNullException(nameof(mapLayerService));
		this._userAccessService = userAccessService ?? throw new ArgumentNullException(nameof(userAccessService));
		this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
	}

	public async Task<ScreenChangeMessage> GetImportMessage(FilePath? file = null, ImportMode? mode = null, RecordType? parent = null, Record? origin = null)
	{
		// The factory runs only when awaited below, so the dialog is built and shown inside the
		// await.
		var importMessage = new AsyncLazy<ImportFlowMessage>(async () => {
			var importModeSelectionMessage = new ImportFlowMessage();
			if (mode != null)
			{
				importModeSelectionMessage.SelectedMode = mode;
			}

			if (file != null)
			{
				importModeSelectionMessage.File = file;
			}

			// Import flow message will have pretty much all of the information that it needs
			// By the time we return it
			if (mode != null && file != null)
			{
				return importModeSelectionMessage;
			}

			// The dialog is expected to fill in whichever of SelectedMode and File was not passed
			// in.
			await importModeSelectionMessage.ShowDialog().ConfigureAwait(false);
			return importModeSelectionMessage;
		});

		var importFlowMessage = await importMessage;

		// Returns null when the mode or the file is still unset after the dialog, so callers must
		// handle a null message.
		if (importFlowMessage is not { SelectedMode: not null, File: not null } flowMessage)
		{
			return null;
		}

		var fileForImport = flowMessage.File;

		// Offline layers skip the import mode entirely; the layer import only starts after the
		// progress message has been shown.
		if (OfflineLayer.TryParseLayer(fileForImport, out OfflineLayer layer))
		{
			var message = new ProgressMessage();

			message.UpdateStatus(StringResources.Import_ImportingOfflineLayer);
			message.AfterShown(async a => await this._mapLayerService.TryImportOfflineLayer(fileForImport).ConfigureAwait(false));
			return message;
		}

		// A null customization choice maps to ImportFlow.None, false maps to Auto and true maps to
		// Advanced.
		var flow = flowMessage.AdvancedCustomizationSelected switch {
			false => ImportMessage.ImportFlow.Auto,
			true => ImportMessage.ImportFlow.Advanced,
			_ => ImportMessage.ImportFlow.None,
		};

		// Value is safe to read here because the pattern above already rejected a null
		// SelectedMode.
		return new ImportMessage(flowMessage.SelectedMode.Value, flow!)
		{
			File = fileForImport,
			ParentRecordType = parent,
			Origin = origin,
		};
	}

	public async Task StartSharedImport(SharedFile sharedFile, ShareAction shareAction)
	{
		var isProjectFile = FilePickerFilter.ProjectFile.MatchesExtension(sharedFile.FileName);
		// Project files pass at every access level. Any other format below Premium shows an
		// upgrade notification and imports nothing.
		if (!isProjectFile
		    && this._userAccessService.UserAccessLevel < UserAccessLevel.Premium)
		{
			await this._userAccessService.ShowUserAccessNotification(
				this._userAccessService.UserAccessLevel,
				UserAccessLevel.Premium,
				StringResources.Import_NonDbFile);
			return;
		}

		// GeoJSON streams passed through platform content URIs may not be seekable.
		// Buffer once so sniffing and then importing the same shared input still
		// works the same way for DB, temp-file, and content URI sources.
		if (!sharedFile.Stream.CanSeek && FilePickerFilter.Json.MatchesExtension(sharedFile.FileName))
		{
			this._logger.LogWarning("Memory stream copy required because the JSON stream is not seekable");
			// The buffer replaces the original stream through the record copy, so the sniffing and
			// the import both read from it. Position is reset to 0 so they start at the beginning.
			var memoryStream = new MemoryStream();
			await sharedFile.Stream.CopyToAsync(memoryStream);
			memoryStream.Position = 0;
			sharedFile = sharedFile with { Stream = memoryStream };
		}

		// Some imports need to be inferred from content rather than extension alone,
		// most notably generic JSON files that still carry GeoJSON payloads.
		var shouldAttemptImportable = !FilePickerFilter.GeoJson.MatchesExtension(sharedFile.FileName) &&
		                        FilePickerFilter.Json.MatchesExtension(sharedFile.FileName) &&
		                        GeoJsonImportableSourceProvider.LooksLikeGeoJson(sharedFile.Stream);
		// Importable data means a Record or DXF extension, or a file with a JSON extension (but
		// not a GeoJSON one) whose content looks like GeoJSON.
		var shouldTreatFileAsImportable = FilePickerFilter.MatchesAnyExtension(sharedFile.FileName, FilePickerFilter.Record, FilePickerFilter.Dxf) ||
		                                  shouldAttemptImportable;
		// GeoJSON content found by sniffing wins over a template extension, so such a file is
		// never handled as a template.
		var shouldTreatFileAsTemplate = FilePickerFilter.MatchesAnyExtension(sharedFile.FileName, GalsanexFilePickerFilters.TemplateFile)
		                          && !shouldAttemptImportable;

		// Vector tiles are checked before project files and the share action, so they always go to
		// the offline layer path.
		if (GalsanexFilePickerFilters.MapBoxVectorTile.MatchesExtension(sharedFile.FileName))
		{
			await this.HandleOfflineLayer(sharedFile).ConfigureAwait(false);
			return;
		}

		// With NewTemplate, a project file skips this branch and falls through to the switch.
		if (isProjectFile && shareAction != ShareAction.NewTemplate)
		{
			await this.HandleProjectFile(sharedFile).ConfigureAwait(false);
			return;
		}

		// The first case that matches wins. For Detect with importable data, a new project is
		// created when none is active; otherwise the data is added to the active project.
		switch (shareAction) {
			case ShareAction.NewProject when shouldTreatFileAsImportable:
			case ShareAction.Detect when shouldTreatFileAsImportable && this._projectImportService.ActiveProject is null:
				await this._projectImportService.ImportProjectFromStream(sharedFile).ConfigureAwait(false);
				return;

			case ShareAction.Detect when shouldTreatFileAsTemplate:
			case ShareAction.NewTemplate when shouldTreatFileAsTemplate:
				await this.HandleTemplateFile(sharedFile).ConfigureAwait(false);
				return;

			case ShareAction.Detect when shouldTreatFileAsImportable && this._projectImportService.ActiveProject is not null:
			case ShareAction.AddData when shouldTreatFileAsImportable && this._projectImportService.ActiveProject is not null:
				await this._projectImportService.ActiveProject.StartImport(sharedFile);
				return;

			case ShareAction.AddData when shouldTreatFileAsImportable:
				await ToastNotification.ShowError(StringResources.Import_OpenProjectRequired);
				return;
		}

		// Reached when no case matches, for example NewTemplate with a file that is not a
		// template.
		await ToastNotification.ShowError(StringResources.Import_UnsupportedFormat);
	}

	private async Task HandleOfflineLayer(SharedFile sharedFile)
	{
		// The progress notification is disposed when the method exits, whether the import finishes
		// or throws.
		await using var notification = await ProgressMessage.ShowAsync(StringResources.Import_ImportingOfflineLayer)
			.ConfigureAwait(false);
		await this._mapLayerService.TryImportOfflineLayer(sharedFile).ConfigureAwait(false);
	}

	private async Task HandleTemplateFile(SharedFile sharedFile)
	{
		try {
			await this._projectImportService.ImportTemplateFromStream(sharedFile.FileName, sharedFile.Stream).ConfigureAwait(false);
		} catch (TemplateExistsException) {
			await ToastNotification.ShowError(StringResources.Import_TemplateAlreadyExists);
		} catch (Exception ex) {
			this._logger.LogError(ex, "Failed to import template file");
			await ToastNotification.ShowError(StringResources.Import_Unsuccessful);
		}
	}

	private async Task HandleProjectFile(SharedFile sharedFile)
	{
		try {
			await this._projectImportService.ImportProjectFromStream(sharedFile.FileName, sharedFile.Stream).ConfigureAwait(false);
		} catch (ProjectExistsException) {
			await ToastNotification.ShowError(StringResources.Import_ProjectAlreadyExists);
		} catch (Exception ex) {
			this._logger.LogError(ex, "Failed to import project file");
			await ToastNotification.ShowError(StringResources.Import_Unsuccessful);
		}
	}
}
