/*
 * Runs the PDF report setup step, keeping two rich text boxes in step with the view model's
 * PrimaryText and Notes as RTF strings. A Browse button sets the logo path, and two edit buttons
 * open a RichEditWindow on a separate STA thread. Typing in either box hands a cached delegate to
 * AsyncThrottle, and that delegate writes the box's RTF back on the UI thread. Loading from the
 * view model sets _ignoreChange so the load is not echoed back. The editor thread is created once
 * and kept in a static BackgroundDispatcherMonitor, which stops it when the main dispatcher begins
 * shutting down.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Galsanex.ViewModel.ReportWizard;
using Galsanex.Wpf.Properties;
using Galsanex.Wpf.Views;
using DorneBex.Core.IO; using Galsanex.Services;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DevExpress.Xpf.Core;

namespace Galsanex.Wpf.Views.ReportWizard;

/// <summary>
/// Ties the editor thread's dispatcher to the main one, logging its unhandled exceptions and
/// shutting it down when the main dispatcher shuts down.
/// </summary>
public class BackgroundDispatcherMonitor
{
    public BackgroundDispatcherMonitor(Dispatcher backgroundDispatcher, Dispatcher mainDispatcher)
    {
        BackgroundDispatcher = backgroundDispatcher;
        BackgroundDispatcher.UnhandledException += OnUnhandledException;

        MainDispatcher = mainDispatcher;
        MainDispatcher.ShutdownStarted += OnMainShutdownStarted;
    }

    public Dispatcher BackgroundDispatcher { get; }
    public Dispatcher MainDispatcher { get; }

    /// <summary>
    /// Handled is left false, so the exception still leaves Dispatcher.Run on the editor thread,
    /// where that thread's catch block handles it.
    /// </summary>
    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        App.Logger.LogError(e.Exception, "Unhandled background dispatcher exception");
    }

    private void OnMainShutdownStarted(object sender, EventArgs e)
    {
        // Ending the background dispatcher lets its blocked Dispatcher.Run call return, so the
        // editor thread can finish.
        BackgroundDispatcher.InvokeShutdown();
    }
}

/// <summary>
/// SetupPdfReportStepView.xaml 的交互逻辑
/// </summary>
public partial class SetupPdfReportStepView : UserControl
{
    #region Fields

    /// <summary>
    /// Static, so every instance of this view shares one editor thread once the first edit window
    /// has been opened.
    /// </summary>
    static BackgroundDispatcherMonitor? _backgroundDispatcher;

    readonly Action _richText1Change;
    readonly Action _richText2Change;
    /// <summary>
    /// True while code writes to a box or to the view model, so the TextChanged events this raises
    /// do not schedule another write.
    /// </summary>
    bool _ignoreChange;
    SetupPdfReportStep? _viewModel;
    /// <summary>
    /// Each id is created on the first change and reused afterwards, so every change to a box
    /// passes the same id to AsyncThrottle.
    /// </summary>
    Guid? _throttle1Id;
    Guid? _throttle2Id;

    #endregion

    public SetupPdfReportStepView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        RichTextBox1.TextChanged += OnRichText1Changed;
        RichTextBox2.TextChanged += OnRichText2Changed;

        // The delegates are cached so the same instance is handed to the throttle on every
        // keystroke.
        _richText1Change = HandleRichText1Change;
        _richText2Change = HandleRichText2Change;
    }

    void HandleRichText1Change()
    {
        // Reading the box and writing the view model both run on the control's own dispatcher,
        // which owns RichTextBox1.
        Dispatcher.Invoke(() =>
        {
            var textBox = RichTextBox1;
            var text = GetRichText(textBox);

            _ignoreChange = true;
            _viewModel.PrimaryText = text;
            _ignoreChange = false;
        });
    }

    void HandleRichText2Change()
    {
        Dispatcher.Invoke(() =>
        {
            var textBox = RichTextBox2;
            var text = GetRichText(textBox);

            _ignoreChange = true;
            _viewModel.Notes = text;
            _ignoreChange = false;
        });
    }

    void OnRichText1Changed(object sender, TextChangedEventArgs e)
    {
        if (_viewModel is null || _ignoreChange)
            return;

        AsyncThrottle.ThrottleInvoke(_richText1Change, 1000, _throttle1Id ??= Guid.NewGuid());
    }

    void OnRichText2Changed(object sender, TextChangedEventArgs e)
    {
        if (_viewModel is null || _ignoreChange)
            return;

        AsyncThrottle.ThrottleInvoke(_richText2Change, 1000, _throttle2Id ??= Guid.NewGuid());
    }

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribes from the previous view model so its events stop reaching this view.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as SetupPdfReportStep;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            // A null property leaves the box as it is, and an empty string is also ignored by
            // SetRichText.
            if (_viewModel.PrimaryText is not null)
            {
                _ignoreChange = true;
                SetRichText(RichTextBox1, _viewModel.PrimaryText);
                _ignoreChange = false;
            }

            if (_viewModel.Notes is not null)
            {
                _ignoreChange = true;
                SetRichText(RichTextBox2, _viewModel.Notes);
                _ignoreChange = false;
            }
        }
    }

    /// <summary>
    /// Saves the whole document as RTF into memory and returns it as a string.
    /// </summary>
    static string GetRichText(RichTextBox rtb)
    {
        using var stream = new MemoryStream();

        var tr = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
        tr.Save(stream, DataFormats.Rtf);

        // The stream must be rewound after Save, otherwise ReadToEnd starts at the end and returns
        // an empty string.
        stream.Seek(0, SeekOrigin.Begin);

        using var reader = new StreamReader(stream);
        var result = reader.ReadToEnd();

        return result;
    }

    static void SetRichText(RichTextBox rtb, string rtf)
    {
        // Null or empty input leaves the box's current content untouched.
        if (string.IsNullOrEmpty(rtf))
            return;

        var stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(rtf));
        var documentRange = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
        // Loading into a range that spans the whole document replaces all existing content.
        documentRange.Load(stream, DataFormats.Rtf);
    }

    void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs? e)
    {
        if (e.PropertyName.Equals("PrimaryText"))
        {
            if (_ignoreChange)
                return;
        }
        else if (e.PropertyName.Equals("Notes"))
        {
            if (_ignoreChange)
                return;
        }
    }

    private async void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored unless the DataContext is a SetupPdfReportStep.
        if (DataContext is not SetupPdfReportStep step)
        {
            return;
        }

        var file = await step.Host.FilePicker.PickFile(StringResources.ReportWizard_SelectLogo, [FilePickerFilter.Image]);

        // A null result, meaning no file was picked, leaves LogoPath unchanged.
        if (file is not null)
        {
            step.LogoPath = file;
        }
    }

    public async void ShowRichEditWindow(RichTextBox textBox)
    {
        var msg = await ProgressMessage.ShowAsync(StringResources.RichTextEdit_LoadingEditor);

        App.Logger.LogInformation("Running thread to display rich edit window");
        // The RTF and the main dispatcher are captured here on the UI thread, because the editor
        // thread must not touch textBox.
        var text = GetRichText(textBox);
        var dispatcher = Dispatcher;

        // Once a first window has created the editor thread, later edits queue onto that thread's
        // dispatcher instead of starting another thread.
        if (_backgroundDispatcher != null)
        {
            try
            {
                // Exceptions raised by the queued work come back through this await into the catch
                // block below.
                await _backgroundDispatcher.BackgroundDispatcher.InvokeAsync(() =>
                {
                    App.Logger.LogDebug("Re-using existing background dispatcher");
                    ShowRichEditWindow(textBox, text, dispatcher, msg);
                });
            }
            catch (Exception ex)
            {
                App.Logger.LogError(ex, ex.Message);
                await UserNotification.ShowError(StringResources.RichTextEdit_RestartRequired, StringResources.RichTextEdit_LaunchFailed_Title);
            }
        }
        else
        {
            // On the first edit, the window is built on a new thread so that it has its own
            // dispatcher and message loop.
            var thread = new Thread(() =>
            {
                var window = ShowRichEditWindow(textBox, text, dispatcher, msg);

                // The window was created on this thread, so window.Dispatcher is this thread's
                // dispatcher, and it is stored for reuse.
                _backgroundDispatcher = new BackgroundDispatcherMonitor(window.Dispatcher, dispatcher);

                try
                {
                    // Start running the background thread's dispatcher.
                    Dispatcher.Run();

                    // Reached only after the background dispatcher has been shut down, for example
                    // by the monitor when the main dispatcher shuts down.
                    App.Logger.LogInformation("Exiting background dispatcher");
                }
                catch (Exception ex)
                {
                    // In this block, Dispatcher.InvokeShutdown binds to the view's own Dispatcher
                    // property, so it targets the main UI dispatcher.
                    App.Logger.LogWarning(ex, "Background Dispatcher exception");

                    // Shutdown Main UI Thread
                    Dispatcher.InvokeShutdown();
                }
            })
            {
                // A background thread does not keep the process alive after the main thread ends.
                IsBackground = true,
            };

            // WPF windows require an STA thread, and the apartment state must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }

    RichEditWindow ShowRichEditWindow(RichTextBox textBox, string text, Dispatcher mainDispatcher, ProgressMessage msg)
    {
        App.Logger.LogDebug("Constructing RichEditWindow");
        // Runs on the editor thread, and the window starts with the RTF that was captured from the
        // box.
        var window = new RichEditWindow
        {
            RichEdit = { RtfText = text },
            Title = StringResources.RichTextEdit_WindowTitle,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        ThemeManager.SetThemeName(window, Theme.Office2019WhiteName);
        window.Closed += (_, _) =>
        {
            // Clicked x to close (cancelled)
            if (string.IsNullOrWhiteSpace(window.RichEdit.Text))
            {
                // Whitespace-only plain text is treated as a cancel, and the box is left
                // unchanged.
                App.Logger.LogInformation("No text existed in edit box");
                return;
            }

            var resultText = window.RichEdit.RtfText;
            // textBox belongs to the main thread, so loading runs there through a blocking Invoke;
            // the TextChanged this raises then passes the edited text to the view model through
            // the throttle.
            mainDispatcher.Invoke(() =>
            {
                App.Logger.LogDebug("Updating rich text");
                SetRichText(textBox, resultText);
            });

            App.Logger.LogInformation("Exited rich edit window");
        };
        window.Loaded += (_, _) =>
        {
            msg.Status = StringResources.Report_WaitingForWindowClose;
            App.Logger.LogDebug("Making edit window top most");
            window.Topmost = true;
        };

        App.Logger.LogInformation("Displaying Rich Edit window");
        msg.Status = StringResources.Report_LaunchingEditWindow;
        // Show does not wait for the window to close, so the progress message is hidden and the
        // window is returned while it is still open.
        window.Show();

        App.Logger.LogDebug("Finished showing rich edit");

        msg.Hide().SafeFireAndForget();

        return window;
    }

    void ShowRichEditDialog(RichTextBox textBox)
    {
        ShowRichEditWindow(textBox);
    }

    void OnRichEdit1Click(object sender, RoutedEventArgs e)
    {
        ShowRichEditDialog(RichTextBox1);
    }

    void OnRichEdit2Click(object sender, RoutedEventArgs e)
    {
        var textBox = RichTextBox2;
        ShowRichEditDialog(textBox);
    }
}
