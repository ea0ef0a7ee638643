using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Map;

namespace Galsanex.ViewModel;

public class ImportPreviewViewModel : ScreenViewModel<ImportPreviewMessage>
{
	private string _caption;
	private string _mismatchHint;
	private AsyncRelayCommand _confirmCommand;
	private AsyncRelayCommand _chooseDifferentCommand;
	private AsyncRelayCommand _closeCommand;

	/// <summary>
	/// The map view model is built here from services resolved through the container, and this view
	/// model disposes it.
	/// </summary>
	public ImportPreviewViewModel(IApplication application, ILogger logger) : base(logger)
	{
		var ioc = application.Ioc;
		Map = new ImportPreviewMapViewModel(
			ioc.Get<IMapLayerService>(),
			ioc.Get<GARRINIX.Devices.IGeoLocator>(),
			ioc.Get<IProjectStorage>(),
			application,
			ioc.Get<IAppSettings>(),
			ioc.Get<Galsanex.Data.IGeometryMeasurements>(),
			ioc.Get<Microsoft.Extensions.Logging.ILoggerFactory>());
	}

	/// <summary>
	/// The preview map. Load() is called when the view has appeared.
	/// </summary>
	public ImportPreviewMapViewModel Map { get; }

	/// <summary>
	/// Caption text shown above the map (e.g. "Import preview (UTM Zone 12N)").
	/// </summary>
	public string Caption
	{
		get => _caption;
		private set => SetProperty(ref _caption, value);
	}

	/// <summary>
	/// Hint shown when the import file's bounds don't overlap the active project region (user may be viewing different data). Shown below the caption when non-null; user can tap Confirm again to proceed.
	/// </summary>
	public string MismatchHint
	{
		get => _mismatchHint;
		private set
		{
			// HasMismatchHint is derived from this value, so it is raised only when the value
			// actually changes.
			if (SetProperty(ref _mismatchHint, value))
			{
				OnPropertyChanged(nameof(HasMismatchHint));
			}
		}
	}

	/// <summary>
	/// True when <see cref="MismatchHint"/> is non-null, so the UI can show the label.
	/// </summary>
	public bool HasMismatchHint => !string.IsNullOrEmpty(MismatchHint);

	/// <summary>
	/// Command to confirm the preview and proceed to save (e.g. start sync wizard). If the import file's bounds don't overlap the active project region, shows a confirmation request first and only proceeds when the user chooses to continue.
	/// </summary>
	public AsyncRelayCommand ConfirmCommand =>
		_confirmCommand ??= new AsyncRelayCommand(Confirm);

	/// <summary>
	/// Command to choose a different file (go back to the import wizard).
	/// </summary>
	public AsyncRelayCommand ChooseDifferentCommand =>
		_chooseDifferentCommand ??= new AsyncRelayCommand(ChooseDifferent);

	/// <summary>
	/// Command to cancel (close without saving).
	/// </summary>
	public AsyncRelayCommand CloseCommand =>
		_closeCommand ??= new AsyncRelayCommand(Cancel);

	public override async Task OnAppearing(ImportPreviewMessage message)
	{
		// The outline caption includes the feature count. The plain caption is formatted with the
		// current culture by default, since no culture is passed.
		Caption = message.IsOutline
			? string.Format(CultureInfo.CurrentCulture, StringResources.ImportPreview_CaptionOutlineFormat, message.FeatureCount, message.CoordinateSystemName)
			: string.Format(StringResources.ImportPreview_CaptionFormat, message.CoordinateSystemName);
		MismatchHint = message.MismatchHint;
		await base.OnAppearing(message).ConfigureAwait(false);
	}

	public override async Task OnAppeared(ImportPreviewMessage message)
	{
		await base.OnAppeared(message).ConfigureAwait(false);
		// Loaded only once the view has appeared, not in OnAppearing.
		Map.Load(message);
	}

	private async Task Confirm()
	{
		// An empty hint counts as no hint, so there is no warning and confirmation goes straight
		// through.
		if (HasMismatchHint)
		{
			bool proceed = false;
			BlockingUserNotification notification = await BlockingUserNotification.ShowWarning(MismatchHint, StringResources.ImportPreview_ConfirmCrsTitle,
				NotificationAction.ForAction(() => proceed = true, StringResources.Continue, true),
				NotificationAction.NoOp(StringResources.Back));
			// Block until the user interacts.
			await notification;
			// Any action other than Continue, including Back, leaves the preview open and Choice
			// unchanged.
			if (!proceed)
			{
				return;
			}
		}

		if (Message != null)
		{
			// Choice is set before hiding so the caller sees it once the preview closes.
			Message.Choice = ImportPreviewChoice.Confirmed;
		}

		await Message.TryHide().ConfigureAwait(false);
	}

	private async Task ChooseDifferent()
	{
		if (Message != null)
		{
			Message.Choice = ImportPreviewChoice.ChooseDifferent;
		}

		await Message.TryHide().ConfigureAwait(false);
	}

	private async Task Cancel()
	{
		if (Message != null)
		{
			Message.Choice = ImportPreviewChoice.Cancel;
		}

		await Message.TryHide().ConfigureAwait(false);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			Map?.Dispose();
		}
		base.Dispose(disposing);
	}
}
