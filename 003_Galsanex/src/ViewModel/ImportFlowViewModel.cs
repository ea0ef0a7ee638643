/*
 * Runs a modal import wizard: the user picks an import mode, and for Create passes a template-edit
 * check and an admin check, then picks quick or advanced import before choosing a file.
 * PresentedView holds the current step, and each change to it re-evaluates BackCommand. Choices
 * and the picked file are written onto the ImportFlowMessage before the screen hides, so the
 * caller reads the result from the message. When the message arrives with SelectedMode already
 * set, OnAppeared enters SelectMode directly.
 */
using System.ComponentModel;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using System;
using System.Windows.Input;
using Galsanex.Services;
using Galsanex.Auth;
using Galsanex.Properties;

// ReSharper disable AsyncVoidLambda

namespace Galsanex.ViewModel;

public partial class ImportFlowViewModel : ScreenViewModel<ImportFlowMessage>, IQuickSelectImport
{
	private readonly IFilePickerService _filePicker;
	private readonly IApplication _application;
#pragma warning disable S2933 // Fields that are only assigned in the constructor should be "readonly"
	/// <summary>
	/// Commands are created lazily by their properties; CanNavigateBack and OnNavigateBack treat a
	/// null _backCommand as back navigation disabled.
	/// </summary>
	private AsyncRelayCommand _backCommand;
	private AsyncRelayCommand _closeCommand;
	private AsyncRelayCommand _customizeImportCommand;
	private AsyncRelayCommand _quickImportCommand;
	private AsyncRelayCommand _selectFileCommand;
	private AsyncRelayCommand<ImportMode> _selectModeCommand;
#pragma warning restore S2933 // Fields that are only assigned in the constructor should be "readonly"

	[ObservableProperty]
	[ReactiveProperty]
	public partial ImportFlowSelectionView PresentedView { get; private set; }

	public ImportFlowViewModel(IFilePickerService filePicker, IApplication application)
	{
		_filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
		_application = application ?? throw new ArgumentNullException(nameof(application));

		// StartWith emits at once on subscribe, so this first callback reads BackCommand and
		// creates _backCommand during construction.
		this.PresentedViewObservable
			.Subscribe(_ => BackCommand.InvalidateCanExecute())
			.DisposeWith(this);
	}

	#region Data Binding

	public AsyncRelayCommand BackCommand =>
		_backCommand ??= new AsyncRelayCommand(GoBack, CanNavigateBack);
	public AsyncRelayCommand CloseCommand =>
		_closeCommand ??= new AsyncRelayCommand(Close);
	public AsyncRelayCommand SelectFileCommand =>
		_selectFileCommand ??= new AsyncRelayCommand(SelectFile);
	public AsyncRelayCommand<ImportMode> SelectModeCommand =>
		_selectModeCommand ??= new AsyncRelayCommand<ImportMode>(SelectMode);

	public ICommand AdvancedImportCommand =>
		_customizeImportCommand ??= new AsyncRelayCommand(SelectAdvancedCustomization);

	public ICommand QuickImportCommand =>
		_quickImportCommand ??= new AsyncRelayCommand(SelectQuickImport);

	#endregion Data Binding

	/// <summary>
	/// Mode is the first step, so back is only enabled on QuickSelect and SelectFile.
	/// </summary>
	public override bool CanNavigateBack()
	{
		// If the back button is null, the button is hidden as well.
		return _backCommand != null && PresentedView != ImportFlowSelectionView.Mode;
	}

	public override async Task OnAppeared(ImportFlowMessage message)
	{
		await base.OnAppeared(message).ConfigureAwait(false);

		// A preset mode skips the Mode step, running the same permission checks as a tap would.
		if (message.SelectedMode != null)
		{
			await SelectMode(message.SelectedMode.Value).ConfigureAwait(false);
		}
	}

	public override async Task OnAppearing(ImportFlowMessage message)
	{
		// Cleared on every appearance so a reshow does not carry over an earlier quick/advanced
		// answer.
		message.AdvancedCustomizationSelected = null;
		await base.OnAppearing(message).ConfigureAwait(false);
	}

	public override async Task OnNavigateBack(BackNavigationArgs args)
	{
		await base.OnNavigateBack(args).ConfigureAwait(false);
		if (args.Handled)
		{
			// Already handled by a child.
			return;
		}

		if (_backCommand == null)
		{
			// Back navigation disabled.
			return;
		}

		// On the Mode view GoBack leaves the view unchanged, yet the event is still marked handled
		// here.
		await GoBack().ConfigureAwait(false);
		args.Handled = true;
	}

	private async Task Close()
	{
		// With no message there is nothing to hide.
		if (Message == null)
		{
			return;
		}

		await Message.TryHide().ConfigureAwait(false);
	}

	private Task GoBack()
	{
		// QuickSelect returns to Mode; SelectFile returns to QuickSelect when Create was chosen
		// (reached via quick or advanced), otherwise to Mode; Mode stays where it is.
		PresentedView = PresentedView switch
		{
			ImportFlowSelectionView.QuickSelect => ImportFlowSelectionView.Mode,
			ImportFlowSelectionView.SelectFile => Message?.SelectedMode == ImportMode.Create ? ImportFlowSelectionView.QuickSelect : ImportFlowSelectionView.Mode,
			_ => PresentedView
		};

		return Task.CompletedTask;
	}

	private async Task GoToSelectFile()
	{
		// If the user picked a file on the quick import screen, close immediately with that.
		if (Message?.File != null)
		{
			await Close().ConfigureAwait(false);
			return;
		}

		// Set before the picker opens, so a cancelled pick leaves the user on SelectFile with back
		// enabled.
		PresentedView = ImportFlowSelectionView.SelectFile;
		await SelectFile().ConfigureAwait(false);
	}

	private async Task SelectAdvancedCustomization()
	{
		// Advanced customization always implies Create mode.
		Message.AdvancedCustomizationSelected = true;
		Message.SelectedMode = ImportMode.Create;
		await GoToSelectFile().ConfigureAwait(false);
	}

	private async Task SelectFile()
	{
		// Get the file and decide how to "import" it.
		var filePath = await _filePicker.PickFile(StringResources.Import_SelectFileToImport, FilePickerFilter.Any).ConfigureAwait(false);
		// A dismissed picker leaves the view unchanged and records no file.
		if (filePath == null)
		{
			return;
		}

		// On non-Windows platforms, loose shapefiles are not supported (the packaging is required for import on multiple files). Unfortunately, there's no way to prevent the user  selecting these files that is different across Windows/non-Windows.
		if (_application.Platform != ApplicationPlatform.Windows && filePath.HasExtension("shp"))
		{
			await UserNotification.ShowError(StringResources.LooseShapefileMessage, string.Empty);
			return;
		}

		// Accepted when the extension matches the Record filter, or matches the Json filter and
		// the file's content looks like GeoJSON; a .json file that fails the GeoJSON check is
		// rejected.
		if (!FilePickerFilter.Record.MatchesExtension(filePath.Extension)
			&& (!FilePickerFilter.Json.MatchesExtension(filePath.Extension) || !GeoJsonImportableSourceProvider.LooksLikeGeoJson(filePath)))
		{
			await UserNotification.ShowError(StringResources.Import_FileNotSupported, string.Empty);
			return;
		}

		if (Message != null)
		{
			// Stored before closing so the caller finds the file on the message after the screen
			// hides.
			Message.File = filePath;
		}

		await Close().ConfigureAwait(false);
	}

	private async Task SelectMode(ImportMode mode)
	{
		// Create needs template-edit rights and, for a known user, the admin role before
		// QuickSelect is shown.
		if (mode == ImportMode.Create)
		{
			// Template authoring and project ownership are now gated separately:
			// - EditTemplate: prompted when entering the Quick Select view
			// - Admin: prompted when Overwrite mode is selected
			if (!await ProjectTemplateGuards.EnsureCanEditTemplate().ConfigureAwait(false))
			{
				return; // Cancelled or blocked; stay on Mode view
			}

			var projectManager = _application.Ioc.Get<IProjectManager>();
			var user = projectManager?.ActiveStorage?.CurrentUser;
			// Without an active storage user the admin check is skipped and the flow continues to
			// QuickSelect.
			if (user != null)
			{
				// A user who is not an admin is notified and stays on the Mode view.
				if (await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(
					user,
					DorneBex.DataSync.Permissions.AdminRole,
					StringResources.Import_AdminRequired,
					NotificationType.UserAction) != null)
				{
					return;
				}
			}

			// No file is picked yet; QuickSelect offers the quick or advanced choice that leads to
			// the file step.
			PresentedView = ImportFlowSelectionView.QuickSelect;
			return;
		}

		// Every mode other than Create is recorded as Mapped, whatever value was passed.
		Message.SelectedMode = ImportMode.Mapped;
		await GoToSelectFile().ConfigureAwait(false);
	}

	private async Task SelectQuickImport()
	{
		// Quick import is Create mode without advanced customization.
		Message.AdvancedCustomizationSelected = false;
		Message.SelectedMode = ImportMode.Create;
		await GoToSelectFile().ConfigureAwait(false);
	}

	/// <summary>
	/// Emits the current view at once, then the new value after each PresentedView change; each
	/// read of this property builds a separate pipeline.
	/// </summary>
	public IObservable<ImportFlowSelectionView> PresentedViewObservable =>
	this.ObservePropertyChanged()
		.Where(x => x.PropertyName == nameof(PresentedView))
		.Select(_ => PresentedView)
		.StartWith(PresentedView);
}
