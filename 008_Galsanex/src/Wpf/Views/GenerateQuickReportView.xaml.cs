/*
 * Hosts the report wizard and its PDF output. It follows the view model's current step, builds a
 * view for that step (or reuses the start view), and slides it into MainGrid: a pull animation
 * when the step is the visible step's Previous, a push animation otherwise. Reports are built on a
 * pool thread by GenerateReportAsync. They are then either exported to a path the user picks,
 * after which the folder is opened, or shown in a preview window that runs on its own STA thread
 * and dispatcher. The view model subscription follows DataContext changes, and step transitions
 * always run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AsyncAwaitBestPractices;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.DocumentViewer;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Native;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.ReportWizard;
using Galsanex.Wpf.Properties;
using Process = System.Diagnostics.Process;
using ThreadState = System.Threading.ThreadState;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(GenerateQuickReportViewModel))]
public partial class GenerateQuickReportView: IWinView<GenerateQuickReportViewModel>
{
	/// <summary>
	/// Cached and reused on every visit to the start step, while every other step gets a fresh view
	/// each time.
	/// </summary>
	private ReportWizard.StartReportWizardView? _startView;
	
	private GenerateQuickReportViewModel? _viewModel;
	/// <summary>
	/// The step whose view was last shown. It stays null until the first step, so that first view
	/// is placed without any animation.
	/// </summary>
	private GenerateReportWizardStep? _visibleStep;
	
	/// <summary>
	/// Initializes a new instance of the <see cref="GenerateQuickReportView"/> class.
	/// </summary>
	public GenerateQuickReportView()
	{
		// Subscribing before InitializeComponent means a DataContext assigned while the XAML loads
		// still reaches the handler.
		DataContextChanged += OnDataContextChanged;
		
		InitializeComponent();
		// This clears the application-wide DevExpress theme name, not a per-view setting.
		ApplicationThemeHelper.ApplicationThemeName = null;
	}
	
	private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		// Unhooks the old view model so its step changes no longer drive this view.
		if (_viewModel != null)
		{
			_viewModel.PropertyChanged -= OnViewModelPropertyChanged;
		}
		
		_viewModel = DataContext as GenerateQuickReportViewModel;
		if (_viewModel != null)
		{
			_viewModel.PropertyChanged += OnViewModelPropertyChanged;
			// Shows the step that is already current, since no PropertyChanged will arrive for it.
			InvalidateCurrentStepView();
		}
	}
	
	private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// nameof is resolved at compile time to "CurrentWizardStep", so _viewModel is never
		// dereferenced here.
		if (e.PropertyName.Equals(nameof(_viewModel.CurrentWizardStep)))
		{
			// The current way the transitions are animated are
			// extremely fragile and have to be run on the UI
			// thread or else child elements gets added to the
			// wrong parent.
			if (!CheckAccess())
			{
				// Invoke is synchronous, so the thread that raised the change waits until the view
				// has switched.
				Dispatcher.Invoke(InvalidateCurrentStepView);
				return;
			}
			
			InvalidateCurrentStepView();
		}
	}
	
	private void InvalidateCurrentStepView()
	{
		FrameworkElement stepView;
		switch (_viewModel!.CurrentWizardStep)
		{
			case RecordDetailsStep:
				stepView = new ReportWizard.RecordDetailsStepView();
				break;
			
			case RelatedRecordTypeDetailsStep:
				stepView = new ReportWizard.RelatedRecordTypeDetailsStepView();
				break;
			
			case ReportOverviewStep:
				stepView = new ReportWizard.ReportOverviewStepView();
				break;
			
			case SavedReportsStep:
				stepView = new ReportWizard.SavedReportsStepView();
				break;
			
			// Only the DataContext of the cached start view changes, which lets
			// AnimateStepTransition find it already in MainGrid.
			case StartReportWizardStep startStep:
				_startView ??= new ReportWizard.StartReportWizardView();
				_startView.DataContext = startStep;
				stepView = _startView;
				break;
			
			case SetupPdfReportStep:
				stepView = new ReportWizard.SetupPdfReportStepView();
				break;
			
			case PageSetupStep:
				stepView = new ReportWizard.PageSetupStepView();
				break;
			
			case ExistingTemplateStep:
				stepView = new ReportWizard.ExistingTemplateStepView();
				break;
			
			case GeoPackageSetupStep:
				stepView = new ReportWizard.GeoPackageSetupStepView();
				break;
			
			case FileGeodatabaseSetupStep:
				stepView = new ReportWizard.FileGeodatabaseSetupStepView();
				break;
			
			case KmlKmzSetupStep:
				stepView = new ReportWizard.KmlKmzSetupStepView();
				break;
			
			case CsvSetupStep:
				stepView = new ReportWizard.CsvSetupStepView();
				break;

			// A null step leaves the current view and _visibleStep untouched.
			case null:
				return;

			default:
				// Any new step type needs a case above, or selecting it throws.
				throw new ArgumentOutOfRangeException(nameof(_viewModel.CurrentWizardStep), $"Unsupported step: {_viewModel.CurrentWizardStep}");
		}
		
		stepView.DataContext = _viewModel.CurrentWizardStep;
		AnimateStepTransition(stepView, _viewModel.CurrentWizardStep);
	}
	
	private void AnimateStepTransition(FrameworkElement stepView, GenerateReportWizardStep currentStep)
	{
		// Reselecting the same step, or a view already in the grid such as the cached start view,
		// only updates _visibleStep and skips the animation.
		if (_visibleStep == currentStep || MainGrid.Children.Contains(stepView))
		{
			_visibleStep = currentStep;
			return;
		}
		
		// First display: the grid is cleared and the view added directly, with no slide.
		if (_visibleStep is null)
		{
			MainGrid.Children.Clear();
			MainGrid.Children.Add(stepView);
		}
		else if (_visibleStep.Previous == currentStep)
		{
			// Going back to the visible step's Previous slides in from the left. Any other move,
			// forward or a jump, pushes in from the right.
			PullAnimate(stepView);
		}
		else
		{
			PushAnimate(stepView);
		}
		
		_visibleStep = currentStep;
	}
	
	private void PushAnimate(UIElement view)
	{
		// The outgoing view is the last child. The grid must hold at least one child or this index
		// throws.
		UIElement animatingOut = MainGrid.Children[^1];
		
		if (animatingOut.RenderTransform is not TranslateTransform)
		{
			animatingOut.RenderTransform = new TranslateTransform();
		}
		
		MainGrid.Children.Add(view);
		
		if (view.RenderTransform is not TranslateTransform)
		{
			view.RenderTransform = new TranslateTransform();
		}
		
		var property = TranslateTransform.XProperty;
		// The new view starts one grid width to the right. For example, at width 800 it slides
		// from 800 to 0 while the old view slides from its current X to -800, both over 0.5 s with
		// sine easing.
		double? fromValue = MainGrid.ActualWidth;
		
		TimeSpan duration = TimeSpan.FromSeconds(0.5);
		var slideIn = new DoubleAnimation
		{
			From = fromValue,
			Duration = duration,
			EasingFunction = new SineEase()
		};
		
		var slideOut = new DoubleAnimation
		{
			To = -fromValue,
			Duration = duration,
			EasingFunction = new SineEase()
		};
		
		slideOut.Completed += (_, _) =>
		{
			// Removes the child at index 0, which is the outgoing view when the grid held only
			// that view before the push.
			MainGrid.Children.RemoveAt(0);
		};
		
		// Both animations start back to back so the two views move together.
		animatingOut.RenderTransform.BeginAnimation(property, slideOut);
		view.RenderTransform.BeginAnimation(property, slideIn);
	}
	
	/// <summary>
	/// Used for handling <see cref="GenerateReportWizardStep.Previous"/> calls for pdf report option.
	/// </summary>
	public void PullAnimate(UIElement backView)
	{
		// An empty grid has nothing to slide out, and in that case backView is not added either.
		if (MainGrid.Children.Count <= 0)
		{
			return;
		}
		
		UIElement lastView = MainGrid.Children[^1];
		
		// A view still offset from an earlier animation gets a fresh transform, so its slide-out
		// starts from 0.
		if (lastView.RenderTransform is TranslateTransform lastTransform && Math.Abs(lastTransform.X) > double.Epsilon)
		{
			// Remove for renewed animation
			lastView.RenderTransform = new TranslateTransform();
		}
		
		// Inserting at index 0 puts the returning view beneath the outgoing one, which stays on
		// top while it slides away.
		MainGrid.Children.Insert(0, backView);
		backView.RenderTransform = new TranslateTransform();
		
		TimeSpan duration = TimeSpan.FromSeconds(0.33);
		DependencyProperty property = TranslateTransform.XProperty;
		
		// At width 800 the returning view moves from -800 to 0 in 0.33 s, while the outgoing view
		// goes to 900, 100 past the edge.
		var slideIn = new DoubleAnimation(-MainGrid.ActualWidth, 0, duration)
		{
			EasingFunction = new SineEase()
		};
		
		var slideOut = new DoubleAnimation(MainGrid.ActualWidth + 100, duration)
		{
			EasingFunction = new SineEase()
		};
		
		slideOut.Completed += (_, _) =>
		{
			MainGrid.Children.Remove(lastView);
			// Resets the offset so that a reused view, such as the start view, is not shifted the
			// next time it appears.
			lastView.RenderTransform = new TranslateTransform();
		};
		
		lastView.RenderTransform.BeginAnimation(property, slideOut);
		backView.RenderTransform.BeginAnimation(property, slideIn);
	}
	
	private async Task StartPdfExport(GenerateQuickReportViewModel vm)
	{
		try
		{
			// The check runs before any progress message or generation work starts.
			if (!vm.CanGenerateReport())
			{
				await UserNotification.ShowWarning(
					StringResources.Report_GenerationFailed,
					StringResources.Report_CannotGenerate_Title);
				return;
			}
			
			// This sets a static, global separator, and it stays set after the export finishes.
			RecordDataColumnHeader.RelatedTraitHeaderSeparator = Environment.NewLine;
			await GeneratePdfReport(vm);
			AnalyticsWrapper.TrackEvent("PDF Export", new Dictionary<string, string>
			{
				{"SelectedReportType", vm.SelectedReportType.ToString()}
			});
		}
		catch (Exception e)
		{
			// Every failure is logged and shown to the user and is not rethrown, so
			// fire-and-forget callers see no exception.
			vm.Logger.LogError(e, e.Message);
			await UserNotification.ShowError(e.Message, StringResources.Report_GenerationFailed_Title);
		}
	}
	
	private async Task GeneratePdfReport(GenerateQuickReportViewModel vm)
	{
		var msg = await ProgressMessage.ShowAsync(
			StringResources.Report_GeneratingPdf,
			isCancellable: true);
		
		// Generation and export run off the UI thread. The finally hides the progress message on
		// success, failure or cancel.
		await Task.Run(async () =>
		{
			try
			{
				var report = await GenerateReportAsync(vm, msg);
				await TryExport(report);
			}
			finally
			{
				await msg.Hide();
			}
		});
	}
	
	private async Task TryExport(ReportHistorical report, string? exportPath = null)
	{
		try
		{
			// A retry passes in the path already chosen, so the file picker is not shown again.
			exportPath ??= await GetExportPath(report);
			if (exportPath is not null)
			{
				report.ExportToPdf(exportPath, null);
				// The report is disposed only after a successful export. On IOException it stays
				// alive for the retry.
				report.Dispose(); // We don't need this for anything else
				// Opens the folder that contains the PDF through the shell.
				Process.Start(new ProcessStartInfo((string)new FilePath(exportPath).Parent!)
				{
					UseShellExecute = true
				});
			}
		}
		catch (IOException e)
		{
			App.Logger.LogWarning(e, e.Message);
			// Not awaited, so this export task finishes. Retry calls TryExport again with the same
			// report and path.
			UserNotification.ShowWarning(
				message: e.Message,
				caption: StringResources.Report_ExportFailed_Title,
				actions: [
					NotificationAction.ForAction(
						action: () => TryExport(report, exportPath),
						message: "Retry"),
					NotificationAction.NoOp(StringResources.Dialog_Cancel),
				]
			).SafeFireAndForget();
		}
	}
	
	private async Task<string?> GetExportPath(ReportHistorical report)
	{
		// This runs on a pool thread under Task.Run, so DataContext is read through the
		// dispatcher.
		var vm = await Dispatcher.InvokeAsync(() => DataContext as GenerateQuickReportViewModel);
		if (vm is null)
		{
			return null;
		}
		
		var outputPath = await vm.FilePicker.SelectOutputFile(
			report.ExportOptions.PrintPreview.DefaultFileName,
			FilePickerFilter.Pdf);
			
		if (outputPath is null)
		{
			return null;
		}
		
		// Any existing file at the chosen path is deleted before the export writes it.
		if (outputPath.Exists)
		{
			outputPath.Delete();
		}

		return (string)outputPath;
	}
	
	private async void OnPreviewReportClick(object sender, RoutedEventArgs e)
	{
		// A direct cast outside the try, so a DataContext of another type throws here.
		var vm = (GenerateQuickReportViewModel)DataContext;
		var msg = await ProgressMessage.ShowAsync(
			StringResources.Report_CreatingPdf,
			isCancellable: true);
		
		try
		{
			if (!vm.CanGenerateReport())
			{
				await UserNotification.ShowWarning(
					StringResources.Report_GenerationFailed,
					StringResources.Report_CannotGenerate_Title);
			}
			else
			{
				await GenerateReport(vm, msg);
			}
		}
		catch (Exception exception)
		{
			vm.Logger.LogError(exception, exception.Message);
			await UserNotification.ShowError(exception.Message, StringResources.Report_GenerationFailed_Title);
		}
		
		// Reached after both success and a handled failure, since the catch takes every exception.
		await msg.Hide();
	}
	
	private async Task GenerateReport(GenerateQuickReportViewModel vm, ProgressMessage? msg)
	{
		var timer = Stopwatch.StartNew();
		// The report is built on a pool thread. The same timer later logs when the preview is
		// shown.
		var reportData = await Task.Run(async () =>
		{
			return await GenerateReportAsync(vm, msg);
		});
		
		App.Logger.LogInformation($"Time to create report: {timer.ElapsedMilliseconds}ms");
		await ShowReportPreview(vm, reportData, timer);
	}
	
	// Exists to test whether we can access report before a window is opened.
	// Eventually decided to run on another thread, which is probably redundant
	// since we're accessing it from a window that was opened on the UI
	// thread.
	private static async Task<ReportHistorical> GenerateReportAsync(
		GenerateQuickReportViewModel vm,
		ProgressMessage? msg)
	{
		App.Logger.LogDebug("Generating report");
		IReportDataGenerator generator = await vm.GetReportGenerator();
		App.Logger.LogInformation($"Created report data generator for {generator.ReportName}");

		ReportHistorical builder = new();
		// Scales the content to fit one page wide.
		builder.PrintingSystem.Document.AutoFitToPagesWidth = 1;

		// Invalid file-name characters are stripped, and a null result falls back to "unnamed".
		builder.ExportOptions.PrintPreview.DefaultFileName = RemoveInvalidFileChars(generator.ReportName) ?? "unnamed";
		builder.ExportOptions.PrintPreview.DefaultDirectory = GetReportsDirectory();
		builder.ExportOptions.PrintPreview.SaveMode = SaveMode.UsingDefaultPath;

		if (!Directory.Exists(builder.ExportOptions.PrintPreview.DefaultDirectory))
		{
			Directory.CreateDirectory(builder.ExportOptions.PrintPreview.DefaultDirectory);
		}

		// Both callers pass the result of ProgressMessage.ShowAsync, so msg is set here.
		msg!.Status = StringResources.Report_GatheringData;
		// The map is left out when there is no Message. OnExportPdfRequested instead treats a
		// missing Message as including the map.
		await builder.Load(generator, vm.Message?.IncludeMap ?? false, msg);

		builder.CreateDocument();
		return builder;
	}

	private static string GetReportsDirectory()
	{
		var locations = App.Ioc.Get<ILocations>();
		return locations.ReportsDirectory;
	}
	
	public static string? RemoveInvalidFileChars(string? reportGeneratorReportName)
	{
		return DataHelpers.RemoveInvalidFileChars(reportGeneratorReportName);
	}
	
	private static async Task ShowReportPreview(
		GenerateQuickReportViewModel vm,
		ReportHistorical reportData,
		Stopwatch timer)
	{
		// Starts at 0 with a maximum of 1, and is released once the preview window is shown so
		// that the caller can resume.
		var load = new SemaphoreSlim(0, 1);
		App.Logger.LogDebug("Running thread to display preview window");
		// The preview gets its own STA thread and dispatcher loop. Dispatcher.Run blocks that
		// thread until InvokeShutdown is called on close.
		var thread = new Thread(() =>
		{
			ReportPreviewWindow previewWindow = new ReportPreviewWindow
			{
				DataContext = vm,
				PreviewControl =
				{
					DocumentSource = reportData,
				}
			};

			ThemeManager.SetThemeName(previewWindow, "Office2019White");
			App.Logger.LogInformation($"Displaying report preview after {timer.ElapsedMilliseconds} ms");
			previewWindow.Show();
			App.Logger.LogDebug("Report preview window loaded");

			previewWindow.Closed += (_, _) =>
			{
				// Ends the preview dispatcher loop so the thread exits, then releases the report.
				previewWindow.Dispatcher.InvokeShutdown();
				App.Logger.LogDebug("Shutting down report preview thread");
				reportData.Dispose();
			};

			previewWindow.Loaded += async (_, _) =>
			{
				App.Logger.LogDebug($"Making report window top most {timer.ElapsedMilliseconds} ms");
				// The window is topmost for 250 ms to bring it to the front, then released so it
				// does not stay above other windows.
				previewWindow.Topmost = true;
				await Task.Delay(250);
				previewWindow.Topmost = false;
			};

			// Released after Show and handler wiring but before Dispatcher.Run, which does not
			// return until the window closes.
			load.Release();
			Dispatcher.Run();
		});
		thread.SetApartmentState(ApartmentState.STA);
		// A background thread, so an open preview does not keep the process alive.
		thread.IsBackground = true;
		thread.Start();
		await load.WaitAsync();

		load.Dispose();
	}
	
	private async void OnExportClick(object sender, RoutedEventArgs e)
	{
		GenerateQuickReportViewModel? vm = (GenerateQuickReportViewModel)DataContext;
		// After the direct cast, vm is null only when DataContext is null. Only the PDF format is
		// handled here.
		if (vm?.SelectedFormat?.Key != FileFormats.Pdf)
		{
			return;
		}
		
		try
		{
			if (vm.CanSetupPdfReport())
			{
				var pdfSetup = await vm.ShowSetupPdfReport();
				// Removing then adding keeps exactly one subscription when the same setup object
				// is returned again.
				pdfSetup.ExportRequested -= OnExportPdfRequested;
				pdfSetup.ExportRequested += OnExportPdfRequested;
				return;
			}
			
			await StartPdfExport(vm);
		}
		catch (Exception exception)
		{
			App.Logger.LogError(exception, "Failed to show PDF report setup");
		}
	}
	
	private void OnExportPdfRequested(object? sender, HandledEventArgs e)
	{
		// Marks the request as taken by this view.
		e.Handled = true;
		
		GenerateQuickReportViewModel report = _viewModel ?? (GenerateQuickReportViewModel)DataContext;
		// A MapView is attached only when metadata exists and IncludeMap is true or no Message is
		// set. It is found by searching the main window's descendants.
		if (report.ReportMetaData != null &&
		    (report.Message?.IncludeMap ?? true) &&
		    MainWindow.Main.GetDescendantByType<MapView>() is { } view)
		{
			report.ReportMetaData["MapView"] = view;
		}
		
		// StartPdfExport catches its own errors. Anything else is reported to the logger rather
		// than thrown.
		StartPdfExport(report).SafeFireAndForget(App.Logger);
	}
}
