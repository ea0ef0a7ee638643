/*
 * Runs an import screen through its display states (Loading, QuickSelect, Sources, SourceConfig,
 * Progress, Summary, Issues) for the file named in an ImportMessage. OnAppearing sets up a lazily
 * started importer. OnAppeared then calls LoadSources, which builds a tree of source view models
 * and opens quick select, the configuration of a single source, or the source list. SelectSource,
 * GoBack and ShowSources change which level of that tree fills _visibleSourcesList, and that list
 * feeds the bound Sources and SourcesWithIssues collections. Import wraps the chosen sources in a
 * mapped provider and runs an orchestrator operation, then either closes the screen or shows the
 * issues. UpdateDisplay is where Display is assigned and where the display-dependent commands are
 * re-evaluated, and OnDisappeared disposes the importer.
 */
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using DorneBex;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Galsanex.Auth;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Messaging;

namespace Galsanex.ViewModel
{
	public partial class ImportViewModel : ScreenViewModel<ImportMessage>, IQuickSelectImport
	{
		/// <summary>
		/// Supplies the importer for the message's file and the orchestrator that carries out an
		/// import.
		/// </summary>
		private readonly IImportService _importService;
		/// <summary>
		/// Holds the visible sources that report issues. It is bound once in the constructor and
		/// updates as HasIssues changes.
		/// </summary>
		private readonly ReadOnlyObservableCollection<ImportableSourceViewModel> _sourcesWithIssues;
		private readonly ReadOnlyObservableCollection<ImportableSourceViewModel> _visibleSources;
		/// <summary>
		/// The level of the source tree currently shown: either the root view models or the sub
		/// sources of the selected source. ShowSources replaces its contents as a whole.
		/// </summary>
		private readonly SourceList<ImportableSourceViewModel> _visibleSourcesList;

		/// <summary>
		/// Every source view model, each root followed by its descendants. It stays null until
		/// LoadSources succeeds, and OnAppearing and OnAppeared use that null to tell a first
		/// appearance from a reappearance.
		/// </summary>
		private SourceList<ImportableSourceViewModel> _allSourceViewModels;
		private AsyncRelayCommand _backCommand;

		private AsyncRelayCommand _closeCommand;
		/// <summary>
		/// Recreated at the start of each Import. CancelImport cancels it and then waits on
		/// _importCompletion, which Import's finally block completes.
		/// </summary>
		private CancellationTokenSource _importCancellation;

		private AsyncRelayCommand _importCommand;
		private TaskCompletionSource<bool> _importCompletion;

		[ObservableProperty, ReactiveProperty] private bool _importFolderRelationships;

		[ObservableProperty, ReactiveProperty] private ImportMode _importMode;
		/// <summary>
		/// Null before OnAppearing and again after ReleaseImportProvider has taken it. The wrapped
		/// factory runs only when the lazy value is first awaited.
		/// </summary>
		private AsyncLazy<IImportableSourceProvider> _importProvider;
		/// <summary>
		/// While this is null, IsAtSourceRoot reads false.
		/// </summary>
		private ReadOnlyObservableProperty<bool> _isAtSourceRoot;

		private AsyncRelayCommand _quickImportCommand;

		/// <summary>
		/// The top-level sources in the order the provider lists them. ShowSources falls back to
		/// these when called with no list, and Import starts its walk from them.
		/// </summary>
		private List<ImportableSourceViewModel> _rootLevelViewModels;

		[ObservableProperty, ReactiveProperty] private ImportableSourceViewModel _selectedSource;
		private AsyncRelayCommand<ImportableSourceViewModel> _selectSourceCommand;
		private ImportConfigurationNavigator _configNavigator;
		private AsyncRelayCommand _backCommandAlternate;

		[ObservableProperty, ReactiveProperty]
		public partial bool AllowSourceSelection { get; private set; }

		[ObservableProperty, ReactiveProperty]
		public partial ImportDisplay Display { get; private set; }

		[ObservableProperty]
		public partial bool IsBusy { get; private set; }

		[ObservableProperty, ReactiveProperty]
		public partial bool IsSingleSource { get; private set; }

		[ObservableProperty]
		public partial IProgressViewModel Progress { get; private set; }

		public ImportViewModel(IProjectStorage dataStorage, IImportService importService,
			IApplication application, ILogger logger) : base(logger)
		{
			// UpdateDisplay refuses every display change while this is false, so it starts out
			// true.
			_canStateChange = true;

			Application = application ?? throw new ArgumentNullException(nameof(application));
			Storage = dataStorage ?? throw new ArgumentNullException(nameof(dataStorage));
			_importService = importService ?? throw new ArgumentNullException(nameof(importService));

			_visibleSourcesList = new SourceList<ImportableSourceViewModel>()
				.DisposeWith(this);

			// Hides sources whose IsHidden is true and moves changes onto the UI thread before
			// binding them to Sources. With no AutoRefresh here, IsHidden is read when an item is
			// added to the list.
			_visibleSourcesList.Connect()
				.Filter(x => !x.IsHidden)
				.ObserveOnUI(application)
				.Bind(out _visibleSources)
				.Subscribe()
				.DisposeWith(this);

			// AutoRefresh re-runs the HasIssues filter whenever that property changes, so sources
			// join SourcesWithIssues once an import has extracted issues into them.
			_visibleSourcesList.Connect()
				.Filter(x => !x.IsHidden)
				.AutoRefresh(x => x.HasIssues)
				.Filter(x => x.HasIssues)
				.ObserveOnUI(application)
				.Bind(out _sourcesWithIssues)
				.Subscribe()
				.DisposeWith(this);

			ImportFolderRelationships = false;
		}

		[ObservableProperty] private bool _canStateChange;

		public IApplication Application { get; }
		/// <summary>
		/// Import resets this to null at its start.
		/// </summary>
		internal int? ConfirmedSourceSrid { get; set; }

		public AsyncRelayCommand BackCommand
			=> _backCommand ??= new AsyncRelayCommand(GoBack, CanNavigateBack);

		public AsyncRelayCommand BackCommandAlternate
			=> _backCommandAlternate ??= new AsyncRelayCommand(GoBack);

		public AsyncRelayCommand CloseCommand
			=> _closeCommand ??= new AsyncRelayCommand(TryClose);

		public bool HasFolderSource { get; private set; }

		public AsyncRelayCommand ImportCommand
			=> _importCommand ??= new AsyncRelayCommand(TryImport, CanImport);

		public bool IsAtSourceRoot => _isAtSourceRoot?.Value ?? false;

		public AsyncRelayCommand<ImportableSourceViewModel> SelectSourceCommand
			=> _selectSourceCommand ??=
				new AsyncRelayCommand<ImportableSourceViewModel>(SelectSource, CanSelectSource);

		public ReadOnlyObservableCollection<ImportableSourceViewModel> Sources => _visibleSources;

		public ReadOnlyObservableCollection<ImportableSourceViewModel> SourcesWithIssues
			=> _sourcesWithIssues;

		public IProjectStorage Storage { get; }

		public ICommand QuickImportCommand
			=> _quickImportCommand ??= new AsyncRelayCommand(TryQuickImport, CanQuickImport);

		ICommand IQuickSelectImport.AdvancedImportCommand => SelectSourceCommand;

		/// <summary>
		/// Created on first access, so the navigator captures the host's Message as it is at that
		/// moment.
		/// </summary>
		internal ImportConfigurationNavigator ConfigurationNavigator
			=> _configNavigator ??= new ImportConfigurationNavigator(this);

		public override bool CanNavigateBack()
		{
			// From Sources, back is possible only when a source is selected, which means a sub
			// level is being shown. From SourceConfig and Issues it is blocked for a single
			// source, because no list of sources was ever shown to return to.
			return Display switch
			{
				ImportDisplay.Loading => false,
				ImportDisplay.Sources => SelectedSource != null,
				ImportDisplay.SourceConfig => !IsSingleSource,
				ImportDisplay.Progress => false,
				ImportDisplay.Summary => false,
				ImportDisplay.Issues => !IsSingleSource,
				_ => false
			};
		}

		/// <summary>
		/// Returns null when no provider is set, whether before the screen appeared or after it was
		/// released. Otherwise the awaited lazy value starts the importer if it has not started
		/// yet.
		/// </summary>
		public Task<IImportableSourceProvider> GetImportProvider()
		{
			return AwaitImportProvider();
		}

		private async Task<IImportableSourceProvider> AwaitImportProvider()
		{
			// The field is copied into a local because ReleaseImportProvider can swap it to null
			// at any time.
			var lazyProvider = _importProvider;
			if (lazyProvider is null) return null;

			return await lazyProvider;
		}

		public override async Task OnAppearing(ImportMessage message)
		{
			// Reappearing after a prompt or the record type selector over it, the screen keeps the
			// sources it has read and where it is.
			if (_allSourceViewModels is not null)
			{
				await base.OnAppearing(message).ConfigureAwait(false);
				return;
			}

			// A missing file shows an error and hides the screen before any importer is created.
			if (!message.File.Exists)
			{
				await UserNotification.ShowError(StringResources.Import_FileDoesNotExist,
						StringResources.Oops);

				await message.TryHide()
					.ConfigureAwait(false);
				return;
			}

			// Create mode needs template override permission. When a notification was shown, the
			// screen closes.
			if (message.Mode == ImportMode.Create)
			{
				// A non-null notification means the user lacks the permission and has already been
				// told.
				var notification = await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(
					Storage.CurrentUser,
					Permissions.CanImportOverrideDataTemplate,
					StringResources.Import_NoWriteTemplateAccess);

				if (notification != null)
				{
					await message.TryHide();
					return;
				}
			}

			// Sets Loading before the importer exists, so CanSelectSource lets LoadSources open a
			// single source.
			UpdateDisplay(ImportDisplay.Loading);

			// The importer is created on the thread pool the first time it is awaited. The flag is
			// true for auto imports and for advanced Create imports.
			_importProvider = new AsyncLazy<IImportableSourceProvider>(() => Task.Run(async () =>
			{
				// The flag is worked out from the message. For example, AutoImport false with Flow
				// Advanced and Mode Create gives true, while a non-auto Mapped import gives false.
				var importer = await _importService.GetImporter(message.File,
					message.AutoImport || (message.Flow == ImportMessage.ImportFlow.Advanced &&
											message.Mode == ImportMode.Create));
				return importer;
			}));

			// The base call runs last, after _importProvider is set.
			await base.OnAppearing(message).ConfigureAwait(false);
		}

		public override async Task OnAppeared(ImportMessage message)
		{
			await base.OnAppeared(message).ConfigureAwait(false);

			// The sources are read once the screen shows, so a record type prompt while loading a
			// single source shows over it.
			if (_importProvider is not null && _allSourceViewModels is null)
				await LoadSources(message).ConfigureAwait(false);
		}

		/// <summary>
		/// Builds a view model for each source the provider lists (with their sub sources), then
		/// shows the quick select screen for an auto import, goes straight to the configuration of
		/// a single source, or lists the sources.
		/// </summary>
		private async Task LoadSources(ImportMessage message)
		{
			// ImportMode is copied from the message before any sources are read, so
			// ImportModeObservable and CanQuickImport see the requested mode.
			ImportMode = message.Mode;

			var roots = new List<ImportableSourceViewModel>();
			try
			{
				// Any failure while awaiting the provider, listing its sources or building their
				// view models shows an error and hides the screen. _allSourceViewModels then stays
				// null.
				var provider = await AwaitImportProvider().ConfigureAwait(false);
				foreach (var name in provider.Sources)
				{
					var source = await provider.GetSource(name).ConfigureAwait(false);
					roots.Add(await ImportableSourceViewModel.Create(this, source, Storage, Logger).ConfigureAwait(false));
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to read the import sources");

				await UserNotification.ShowError(StringResources.Import_SomethingWentWrong,
					StringResources.Oops);

				await message.TryHide().ConfigureAwait(false);
				return;
			}

			// Flattens the tree depth-first, each node before its children. For example, root A
			// with child B (which has child C) and child D yields A, B, C, D.
			static IEnumerable<ImportableSourceViewModel> WithSubSources(ImportableSourceViewModel vm)
				=> vm.SubSources.SelectMany(WithSubSources).Prepend(vm);

			_rootLevelViewModels = roots;
			_allSourceViewModels = new SourceList<ImportableSourceViewModel>().DisposeWith(this);
			_allSourceViewModels.AddRange(roots.SelectMany(WithSubSources));

			// HasFolderSource is a plain property that raises no change notification.
			HasFolderSource = _allSourceViewModels.Items.Any(v => v.Source is KmlFoldersImportableSource);
			// Only visible roots count. For example, roots [hidden folder, layer] give a count of
			// 1, so the import is treated as single source and source selection is turned off.
			IsSingleSource = roots.Count(r => !r.IsHidden) == 1;
			AllowSourceSelection = !IsSingleSource;

			// An auto import waits on quick select. A single visible root is opened directly;
			// anything else lists the roots.
			if (message.AutoImport)
				UpdateDisplay(ImportDisplay.QuickSelect);
			else if (IsSingleSource)
				await SelectSource(roots.First(r => !r.IsHidden)).ConfigureAwait(false);
			else
				ShowSources();
		}

		public override async Task OnDisappeared(ImportMessage message)
		{
			// The importer is released before the base handler runs.
			await ReleaseImportProvider().ConfigureAwait(false);

			await base.OnDisappeared(message)
				.ConfigureAwait(false);
		}

		private async Task ReleaseImportProvider()
		{
			try
			{
				// Takes the field and clears it in one step, so only one caller disposes the
				// importer, and later AwaitImportProvider calls return null.
				var lazyProvider = Interlocked.Exchange(ref _importProvider, null);
				// A lazy value that never started means no importer was created, so there is
				// nothing to dispose.
				if (lazyProvider?.IsStarted != true)
					return;

				// Async disposal is preferred. Awaiting the started lazy again gives back the same
				// instance.
				if (await lazyProvider is IAsyncDisposable asyncDisposable)
					await asyncDisposable.DisposeAsync()
						.ConfigureAwait(false);
				else if (await lazyProvider is IDisposable disposable)
					disposable.Dispose();
			}
			catch (Exception ex)
			{
				// A failure here is only logged, so closing the screen carries on.
				Logger.LogWarning(ex, "Failed to release the import source provider");
			}
		}

		public override async Task OnNavigateBack(BackNavigationArgs args)
		{
			await base.OnNavigateBack(args).ConfigureAwait(false);

			// Another handler has already dealt with the back press.
			if (args.Handled) return;

			if (!CanNavigateBack()) return;

			await GoBack().ConfigureAwait(false);

			// Marked handled only when GoBack actually ran.
			args.Handled = true;
		}

		private async Task TryClose()
		{
			// Once an import has finished, the screen closes without asking for confirmation.
			if (Display is ImportDisplay.Summary or ImportDisplay.Issues)
			{
				await Message.TryHide().ConfigureAwait(false);
				return;
			}

			var reallyCancel = false;

			// When back navigation is possible, the confirmation adds Back as a third choice.
			// reallyCancel is set only by the abort action.
			if (CanNavigateBack())
				await await BlockingUserNotification.ShowWarning(
						StringResources.ImportCancelConfirmationMessage,
						string.Empty,
						[
							NotificationAction.NoOp(StringResources.Cancel),
							NotificationAction.ForAction(() => { reallyCancel = true; },
								StringResources.Import_AbortImport, true),
							NotificationAction.ForAction(GoBack, StringResources.Back, true)
					])
					;
			else
				await await BlockingUserNotification.ShowWarning(
						StringResources.ImportCancelConfirmationMessage,
						string.Empty,
						[
							NotificationAction.NoOp(StringResources.Cancel),
							NotificationAction.ForAction(() => { reallyCancel = true; },
								StringResources.Import_AbortImport, true)
					])
					;

			if (!reallyCancel) return;

			// A running import is stopped before the message is marked cancelled and the screen
			// hides.
			await CancelImport().ConfigureAwait(false);

			if (Message is { } message) message.Cancelled = true;

			await Message.TryHide().ConfigureAwait(false);
		}

		private async Task CancelImport()
		{
			var completion = _importCompletion;
			var cancellation = _importCancellation;

			// This does something only while an import is running. Otherwise there is nothing to
			// cancel.
			if (completion is not null && !completion.Task.IsCompleted)
			{
				var message = await ProgressMessage.ShowAsync(StringResources.Import_CancellingImport, null,
						true)
					;

				try
				{
					// Signals cancellation and then waits until Import's finally block completes
					// the task. The progress message is disposed even if that wait throws.
					cancellation?.Cancel();
					await completion.Task.ConfigureAwait(false);
				}
				finally
				{
					if (message is not null)
						await message.DisposeAsync()
							;
				}
			}
		}

		private bool CanImport()
		{
			// True when any source at any level can import, is included and is visible. A null
			// _allSourceViewModels gives false.
			bool HasEnabledSources() => _allSourceViewModels?.Items.Any(v =>
				v.CanImport && v.IncludeInImport && !v.IsHidden) == true;

			return Display switch
			{
				ImportDisplay.Sources => HasEnabledSources(),
				ImportDisplay.SourceConfig => HasEnabledSources(),
				_ => false
			};
		}

		private bool CanQuickImport()
		{
			// Quick import is offered only from quick select, and only in Create mode.
			return Display == ImportDisplay.QuickSelect && ImportMode == ImportMode.Create;
		}

		private bool CanSelectSource(ImportableSourceViewModel source)
		{
			// QuickSelect accepts any argument, null included. Loading accepts only the
			// single-source case that LoadSources opens. Sources and SourceConfig need a source in
			// the shown list, and Summary and Issues need one in SourcesWithIssues.
			return Display switch
			{
				ImportDisplay.QuickSelect => true,
				ImportDisplay.Loading =>
					source is not null && IsSingleSource,
				ImportDisplay.Sources =>
					source is not null && Sources.Contains(source),
				ImportDisplay.SourceConfig =>
					source is not null && Sources.Contains(source),
				ImportDisplay.Summary =>
					source is not null && SourcesWithIssues.Contains(source),
				ImportDisplay.Issues =>
					source is not null && SourcesWithIssues.Contains(source),
				_ => false
			};
		}

		private async Task GoBack()
		{
			switch (Display)
			{
				case ImportDisplay.Sources:
					// A grandparent means the selection is below the first level, so step up one
					// level: the parent is not in the shown list, so it is shown directly rather
					// than through SelectSource. Otherwise return to the root list.
					if (SelectedSource?.Parent?.Parent is not null)
					{
						// The parent becomes the selection and its children are shown.
						SelectedSource = SelectedSource.Parent;
						ShowSources(SelectedSource.SubSources);
					}
					else if (CanNavigateBack())
						ShowSources();
					// At the root level with nothing selected, CanNavigateBack is false and
					// nothing changes.
					break;

				case ImportDisplay.SourceConfig:
					if (SelectedSource is null)
						return;

					// Returns to the root list rather than to the parent's level. ShowSources with
					// no argument also clears SelectedSource.
					ShowSources();
					break;

				case ImportDisplay.Issues:
					// From a source's issues, back leads to the import summary.
					UpdateDisplay(ImportDisplay.Summary);
					break;
			}
		}

		private async Task Import()
		{
			// New completion and cancellation objects are made for each run. TryImport runs this
			// on the thread pool, while TryQuickImport awaits it directly.
			_importCompletion = new TaskCompletionSource<bool>();
			_importCancellation = new CancellationTokenSource();
			ConfirmedSourceSrid = null;

			try
			{
				var progressViewModel =
					new ProgressNotifierViewModel();
				// The progress view model is shown before the orchestrator and provider are
				// awaited, so progress is visible during that wait.
				Progress = progressViewModel;

				UpdateDisplay(ImportDisplay.Progress);

				var orchestrator = await _importService.GetOrchestrator().ConfigureAwait(false);

				var provider = await AwaitImportProvider();

				// A provider that has been released ends the run. The finally block still
				// completes _importCompletion.
				if (provider is null) return;

				var mappedProvider =
					new MappedImportableSourceProvider(provider, Storage, new MicrosoftLoggerAdapter(Logger));

				// Becomes true when any walked root reports importable data.
				var hasImportableData = false;

				// Walk only included roots that either have children or need no configuration of
				// their own. Unconfigured leaf roots are left out of the import, and so are hidden
				// (folder) roots in Mapped mode, which imports flat.
				var rootVmsToWalk = _rootLevelViewModels
					.Where(s => s.IncludeInImport && (s.HasSubSources || !s.NeedsConfiguration)
						&& !(s.IsHidden && ImportMode == ImportMode.Mapped));
				// Each root configures its part of the import against mappedProvider, and their
				// results are OR'ed together.
				foreach (var vm in rootVmsToWalk)
				{
					var hasImportable = await vm.ConfigureImport(mappedProvider)
						.ConfigureAwait(false);

					if (hasImportable)
						hasImportableData = true;
				}

				// Stops when mappedProvider lists no sources or no root reported data. An auto
				// import is also marked cancelled and hidden.
				if (mappedProvider.Sources.Count == 0 || !hasImportableData)
				{
					await UserNotification.ShowWarning(StringResources.Import_NoSourcesConfigured, string.Empty);

					if (Message is not null && Message.AutoImport)
					{
						Message.Cancelled = true;
						await Message.Hide();
						return;
					}

					return;
				}

				// Use the caller's options when given. Otherwise build defaults from the message
				// mode, falling back to Create.
				var importOptions = Message?.Options
									?? new ImportOperationOptions(Message?.Mode ?? ImportMode.Create);

				// Options supplied by the caller may lack inner Options, so defaults are filled
				// in.
				importOptions.Options ??= new ImportOptions();

				// A linked source stops the import when either the caller's token or this screen's
				// cancellation fires. For example, TryClose cancelling _importCancellation also
				// cancels the linked token.
				var tokenSource = _importCancellation;
				if (importOptions.CancellationToken is not null)
					tokenSource = CancellationTokenSource.CreateLinkedTokenSource(
						importOptions.CancellationToken.Value,
						_importCancellation.Token
					);

				// A composite notifier sends updates both to the screen's progress and to the
				// caller's notifier.
				IProgressNotifier progress = progressViewModel;
				if (importOptions.ProgressNotifier is not null)
					progress =
						new CompositeProgressNotifier(new[] { progressViewModel, importOptions.ProgressNotifier });
				importOptions.ProgressNotifier = progress;

				// The chosen token is written back so the orchestrator observes it.
				importOptions.CancellationToken = tokenSource.Token;

				switch (ImportMode)
				{
					// Only Create mode passes the parent record type. Both modes pass the origin.
					case ImportMode.Create:
						importOptions.ParentRecordType = Message?.ParentRecordType;
						importOptions.Origin = Message?.Origin;
						break;

					case ImportMode.Mapped:
						// Mapped mode always imports flat, with no nesting.
						importOptions.Options.Nesting = ImportNesting.None;
						importOptions.Origin = Message?.Origin;
						break;
				}

				importOptions.Interceptor = new ProjectImportInterceptor(Storage.App);

				// Each outcome hides the screen, except when the operation reports errors or
				// warnings, which switches to Summary or Issues instead.
				async Task DoImport()
				{
					try
					{
						tokenSource.Token.ThrowIfCancellationRequested();

						var ignoreAll = false;

						// The handler blocks the thread that raised the error until the user
						// answers. Because ignoreAll is captured, ticking the checkbox silences
						// later prompts for this run.
						orchestrator.Error += (_, message) =>
						{
							if (ignoreAll)
							{
								Logger.LogWarning("Ignoring all import errors");
								return;
							}

							var notificationMessage = new BlockingUserNotification(
								$"{message.Identifier.Record?.Name ?? message.Identifier.Source.Name}{Environment.NewLine}{message.Message}",
								StringResources.Import_ImportError,
								NotificationSeverity.Error)
							{
								CheckBoxMessage = StringResources.Import_IgnoreAllErrors
							};

							var ignore = false;
							notificationMessage.SetUserActions(
								NotificationAction.ForAction(
									() =>
									{
										ignore = true;
										notificationMessage.Dismiss();
									}, StringResources.Import_IgnoreAndContinue),
								NotificationAction.NoOp(StringResources.Import_AbortImport));
							// Waits for the prompt using the import token, so cancellation ends
							// this wait with OperationCanceledException.
							notificationMessage.Show().Wait(tokenSource.Token);
							notificationMessage.Wait();

							// Any answer other than Ignore cancels the linked token, which aborts
							// the operation.
							if (!ignore)
							{
								Logger.LogWarning("Aborting import after error");
								tokenSource.Cancel();
							}

							if (notificationMessage.CheckBoxIsChecked)
								ignoreAll = true;
						};

						var operation =
							await orchestrator.CreateOperation(mappedProvider, Storage, importOptions)
								.ConfigureAwait(false);

						// Checked again, because an error prompt may have cancelled while the
						// operation was being created.
						tokenSource.Token.ThrowIfCancellationRequested();

						// issuesMessage is used only on the path with no errors and no warnings.
						var issuesMessage = await operation.Complete().ConfigureAwait(false);

						if (operation.HasErrors || operation.HasWarnings)
						{
							progress.UpdateStatus(StringResources.Import_VerifyingImport);
							progress.UpdateProgress(global::Mvvm.Core.Progress.Indeterminate);

							// Only sources without sub sources take their issues from the
							// operation's messages.
							_allSourceViewModels.Items.ForEach(vm =>
							{
								if (vm.HasSubSources)
									return;

								vm.ExtractImportIssues(operation.Messages);
							});

							var hadErrors = false;
							foreach (var error in operation.Messages.Errors)
							{
								Logger.LogWarning(error.Exception,
									$"Import error on '{error.Identifier.Record?.Name ?? error.Identifier.Source?.Name}': {error.Message}");
								hadErrors = true;
							}

							if (hadErrors)
								Logger.LogError("An error occurred while importing");

							foreach (var warning in operation.Messages.Warnings)
							{
								var warningMsg =
									$"A warning occurred while importing {warning.Identifier}: {warning}";
								Logger.LogWarning(warningMsg);
							}


							// When there is a single source, or exactly one source has errors, the
							// first source with errors or issues is selected, falling back to the
							// first source. For example, with three sources and one error, that
							// one is selected and Summary shows.
							if (IsSingleSource || _allSourceViewModels.Items.Count(v => v.HasErrors) == 1)
								SelectedSource =
									_allSourceViewModels.Items.FirstOrDefault(v =>
										v.HasErrors || v.HasIssues) ??
									_allSourceViewModels.Items.First();

							UpdateDisplay(IsSingleSource
								? ImportDisplay.Issues
								: ImportDisplay.Summary);
						}
						else
						{
							if (issuesMessage is not null)
								await UserNotification.ShowWarning(issuesMessage,
										StringResources.Import_DataWarning)
									;

							await Message.TryHide().ConfigureAwait(false);
						}
					}
					catch (OperationCanceledException)
					{
						Logger.LogWarning("Import canceled");
						Message.Cancelled = true;

						await ToastNotification.ShowWarning(StringResources.Import_Canceled)
							;

						await Message.TryHide().ConfigureAwait(false);
					}
					catch (Exception ex)
					{
						Logger.LogError(ex, "Import failed");

						await ToastNotification.ShowError(StringResources.Import_Unsuccessful)
							;

						await Message.TryHide().ConfigureAwait(false);
					}
				}

				// In transactional mode, DoImport runs inside a storage transaction that commits
				// when DoImport returns.
				if (importOptions.Behavior is ImportOperationBehavior.Transactional)
					await Storage.DoInTransaction(
							async ct => { await DoImport(); return DorneBex.DataSync.CloudSync.TransactionCompletionBehavior.Commit; },
							importOptions.CancellationToken ?? CancellationToken.None)
						;
				else
					await DoImport();
			}
			finally
			{
				// Completed even on early returns, so a waiting CancelImport always resumes, and
				// other components are told a bulk operation ended.
				_importCompletion.TrySetResult(true);
				await WeakReferenceMessenger.Default.Send(new BulkOperationCompletedMessage());
			}
		}

		private async Task SelectSource(ImportableSourceViewModel source)
		{
			if (!CanSelectSource(source))
				return;

			try
			{
				// IsBusy stays true for the whole selection, including any source loading, and is
				// cleared in finally.
				IsBusy = true;

				// From quick select, a single source goes straight to it (a null argument becomes
				// the first flattened source, which is the first root). Otherwise the root list is
				// shown.
				if (Display == ImportDisplay.QuickSelect)
					if (IsSingleSource)
					{
						source ??= _allSourceViewModels.Items.First();
						await SelectSourceEx(source).ConfigureAwait(false);
					}
					else
						ShowSources();

				else if (Display == ImportDisplay.SourceConfig &&
						 Sources.Contains(source))
					await SelectSourceEx(source)
						.ConfigureAwait(false);

				else if (Display is ImportDisplay.Loading or ImportDisplay.Sources)
					await SelectSourceEx(source)
						.ConfigureAwait(false);

				else if (Display == ImportDisplay.Summary)
				{
					// From the summary or from the issues of another source, the chosen source's
					// issues are shown.
					SelectedSource = source;

					await ShowSourceIssues(source)
						.ConfigureAwait(false);
				}
				else if (Display == ImportDisplay.Issues)
				{
					SelectedSource = source;

					await ShowSourceIssues(source)
						.ConfigureAwait(false);
				}
			}
			finally
			{
				IsBusy = false;
			}

			return;

			async Task SelectSourceEx(ImportableSourceViewModel s)
			{
				// Choosing the current selection again does nothing, so its configuration is not
				// reloaded.
				if (s == SelectedSource)
					return; // Already selected this source

				// A source with children opens its level, and a leaf source opens its
				// configuration.
				if (s.HasSubSources)
				{
					SelectedSource = s;
					ShowSources(s.SubSources);
				}
				else
				{
					SelectedSource = s;
					await ShowSourceConfiguration(s).ConfigureAwait(false);
				}
			}
		}

		private async Task ShowSourceConfiguration(ImportableSourceViewModel source)
		{
			// The source is loaded before the display switches, so the configuration view sees
			// loaded data.
			await source.Load().ConfigureAwait(false);

			UpdateDisplay(ImportDisplay.SourceConfig);
		}


		private async Task ShowSourceIssues(ImportableSourceViewModel source)
		{
			await source.Load().ConfigureAwait(false);

			UpdateDisplay(ImportDisplay.Issues);
		}

		private void ShowSources(IReadOnlyList<ImportableSourceViewModel> sources = null)
		{
			// A null list means the root level, which also clears the selection.
			if (sources is null)
			{
				SelectedSource = null;
				sources = _rootLevelViewModels;
			}

			// Edit sends the Clear and the AddRange as one change set to both bound pipelines.
			_visibleSourcesList.Edit(s =>
			{
				s.Clear();
				s.AddRange(sources);
			});

			UpdateDisplay(ImportDisplay.Sources);
		}

		private async Task TryImport()
		{
			if (!CanImport())
				return;

			try
			{
				var display = Display;
				if (display is ImportDisplay.Sources or ImportDisplay.SourceConfig)
				{
					// Only the roots are checked. Import Anyway is a no-op that lets the import go
					// ahead, and Cancel sets abort.
					if (_rootLevelViewModels.Any(s => s.NeedsConfiguration))
					{
						var abort = false;
						await await BlockingUserNotification.ShowWarning(
								StringResources.Import_SourcesNotConfigured,
								StringResources.Import_ImportWarning,
								[
									NotificationAction.NoOp(StringResources.Import_ImportAnyway),
									NotificationAction.ForAction(() => { abort = true; },
										StringResources.Cancel, true)
								])
							;

						if (abort)
						{
							Logger.LogInformation("Import cancelled");
							return;
						}
					}

					Logger.LogInformation("Beginning import...");
					// Runs Import off the UI thread. Exceptions it throws reach the catch below.
					await Task.Run(Import);
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to import");

				await UserNotification.ShowError(StringResources.Import_SomethingWentWrong,
						StringResources.Oops)
					;
			}
		}

		private async Task TryQuickImport()
		{
			if (!CanQuickImport())
				return;

			try
			{
				var display = Display;
				// Awaited on the calling thread, unlike TryImport.
				if (display == ImportDisplay.QuickSelect)
					await Import().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to import");
				await UserNotification.ShowError(StringResources.Import_SomethingWentWrong,
						StringResources.Oops)
					;
			}
		}

		private void UpdateDisplay(ImportDisplay display)
		{
			// Don't change modes out from under the import process
			if (!CanStateChange)
			{
				// The toast is not awaited. Display stays the same and the commands are not
				// re-evaluated.
				ToastNotification.ShowWarning(StringResources.Import_FailedToChangeState);
				return;
			}

			// Assigned only when the value differs, so no change notification is raised for the
			// same state.
			if (Display != display)
				Display = display;

			// This will invalidate display-dependent commands.
			_backCommand.InvalidateCanExecute();
			_quickImportCommand.InvalidateCanExecute();
			_importCommand.InvalidateCanExecute();
			_selectSourceCommand.InvalidateCanExecute();
		}

		/// <summary>
		/// Each subscription first receives the current value, then the new value after every
		/// change notification for this property. The observables below follow the same pattern.
		/// </summary>
		public IObservable<bool> AllowSourceSelectionObservable =>
			this.ObservePropertyChanged()
				.Where(x => x.PropertyName == nameof(AllowSourceSelection))
				.Select(_ => AllowSourceSelection)
				.StartWith(AllowSourceSelection);

		public IObservable<ImportDisplay> DisplayObservable =>
			this.ObservePropertyChanged()
				.Where(x => x.PropertyName == nameof(Display))
				.Select(_ => Display)
				.StartWith(Display);

		public IObservable<bool> IsSingleSourceObservable =>
			this.ObservePropertyChanged()
				.Where(x => x.PropertyName == nameof(IsSingleSource))
				.Select(_ => IsSingleSource)
				.StartWith(IsSingleSource);

		public IObservable<bool> ImportFolderRelationshipsObservable =>
			this.ObservePropertyChanged()
				.Where(x => x.PropertyName == nameof(ImportFolderRelationships))
				.Select(_ => ImportFolderRelationships)
				.StartWith(ImportFolderRelationships);

		public IObservable<ImportMode> ImportModeObservable =>
			this.ObservePropertyChanged()
				.Where(x => x.PropertyName == nameof(ImportMode))
				.Select(_ => ImportMode)
				.StartWith(ImportMode);

		public IObservable<ImportableSourceViewModel> SelectedSourceObservable =>
			this.ObservePropertyChanged()
				.Where(x => x.PropertyName == nameof(SelectedSource))
				.Select(_ => SelectedSource)
				.StartWith(SelectedSource);


		/// <summary>
		/// Meets IConfigurationsPageNavigator without a page stack: pushing does nothing, popping
		/// yields null, there is no save command, and it never reports changes.
		/// </summary>
		internal class ImportConfigurationNavigator : IConfigurationsPageNavigator
		{
			private readonly ImportMessage _msg;

			public ImportConfigurationNavigator(ImportViewModel host)
			{
				Application = host.Application;
				// The app settings are wrapped once, and the same instance is exposed as both
				// SettingsProxy and AppSettings.
				SettingsProxy = new ReportAppSettings(Application.Ioc.Get<IAppSettings>());
				AppSettings = SettingsProxy;
				Locations = host.Application.Ioc.Get<ILocations>();
				Logger = host.Logger;
				Analytics = host.Application.Ioc.Get<IAnalytics>();
				// The host's Message is captured here, as it is when ConfigurationNavigator is
				// first read.
				_msg = host.Message;
			}

			IScreenChangeMessage IConfigurationsPageNavigator.Message => _msg;

			public ReportAppSettings SettingsProxy { get; }

			public IApplication Application { get; }
			public IAppSettings AppSettings { get; }
			public ConfigurationsPageViewModel CurrentConfigurationsPage => null;
			public bool HasChanges => false;
			public ILocations Locations { get; }
			public ILogger Logger { get; }
			public AsyncRelayCommand SaveCommand => null;

			public Task PushConfigurationPage(ConfigurationsPageViewModel configurationsPage)
				=> Task.CompletedTask;

			public Task<ConfigurationsPageViewModel> PopConfigurationPage()
				=> Task.FromResult<ConfigurationsPageViewModel>(null);

			public void InvalidateHasChanges()
			{
			}

			public IAnalytics Analytics { get; }
		}
	}
}
