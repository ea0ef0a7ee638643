/*
 * Collects the settings for a PDF report step and hands them off for export. The constructor takes
 * the title from the host header and falls back to the active database name. It seeds one Date
 * attribute, tracks the attribute collection for HasAdditionalAttributes and creates the
 * page-setup step. The images flag is kept in sync with Host.IncludeExtras, and MapOnly turns off
 * CanIncludeImages. Export packs the settings into Host.ReportMetaData and raises ExportRequested.
 * If no subscriber marks the event handled, it logs and shows a warning, and in every case it
 * still records an analytics event.
 */
using System.Collections.ObjectModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using System.Collections.Specialized;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.ViewModel.ReportWizard;

public partial class SetupPdfReportStep : GenerateReportWizardStep, IPdfExportStep
{
    /// <summary>
    /// Commands are created lazily on first access and then reused.
    /// </summary>
    private RelayCommand? _addAttributeCommand;
    private RelayCommand? _exportCommand;
    private RelayCommand? _showPageSetupCommand;
    /// <summary>
    /// Starts true and is only changed through MapOnly.
    /// </summary>
    private bool _canIncludeImages = true;

    public SetupPdfReportStep(GenerateReportWizardStep previous)
        : base(previous.Host, previous)
    {
        PrimaryText = Host.Header;
        if (string.IsNullOrWhiteSpace(PrimaryText))
        {
            // A header made only of whitespace also falls back to the database name.
            PrimaryText = Storage.ActiveDatabaseName;
        }

        AdditionalAttributes =
        [
            new ReportAttribute(this, "Date") {Value = DateTime.Now.ToString("d")}
        ];

        // Without this subscription, adding or removing attributes would not refresh
        // HasAdditionalAttributes.
        AdditionalAttributes.CollectionChanged += OnCollectionChanged;
        PageSetup = new PageSetupStep(this, false);
        // Assigning through the setter writes back to Host.IncludeExtras only when the value
        // differs from the field's default of false.
        IncludeImages = Host.IncludeExtras;
    }

    public PageSetupStep PageSetup { get; }

    public RelayCommand AddAttributeCommand => _addAttributeCommand ??= new RelayCommand(AddAttribute);

    public RelayCommand ExportCommand => _exportCommand ??= new RelayCommand(Export);

    [ObservableProperty]
    public partial string? LogoPath { get; set; }

    [ObservableProperty]
    public partial string? PrimaryText { get; set; }

    public ObservableCollection<ReportAttribute> AdditionalAttributes { get; }

    [ObservableProperty]
    public partial string? Notes { get; set; }

    public bool HasAdditionalAttributes => AdditionalAttributes.Count > 0;

    public RelayCommand ShowPageSetupCommand =>
        _showPageSetupCommand ??= new RelayCommand(ShowPageSetup);
    
    public bool MapOnly
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                // Turning MapOnly on disables the images option but leaves IncludeImages
                // unchanged.
                CanIncludeImages = !value;
            }
        }
    }

    public bool IncludeImages
    {
        get;
        set
        {
            if(SetProperty(ref field, value))
            {
                Host.IncludeExtras = value;
            }
        }
    }

    public bool CanIncludeImages
    {
        get => _canIncludeImages;
        set => SetProperty(ref _canIncludeImages, value);
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasAdditionalAttributes));
    }

    private void AddAttribute()
    {
        AdditionalAttributes.Add(new ReportAttribute(this));
    }

    private void ShowPageSetup()
    {
        // The command is synchronous, so the navigation task runs unawaited.
        GoNext(PageSetup).SafeFireAndForget();
    }

    public event EventHandler<HandledEventArgs>? ExportRequested;
    
    private void Export()
    {
        //header may have changed on step
        if (!string.IsNullOrEmpty(PrimaryText) && string.IsNullOrEmpty(Host.Header))
        {
            // Only an empty host header is filled in. An existing one is never overwritten.
            Host.Header = PrimaryText;
        }
        
        // Consumers find these values by key. The attribute collection and page-setup step are
        // stored as the objects themselves.
        Host.ReportMetaData = new Dictionary<string, object?>
        {
            ["LogoPath"] = LogoPath,
            ["AdditionalAttributes"] = AdditionalAttributes,
            ["Notes"] = Notes,
            ["PrimaryText"] = PrimaryText,
            ["PageSetupStep"] = PageSetup,
            ["MapOnly"] = MapOnly,
        };
        
        var args = new HandledEventArgs();
        ExportRequested?.Invoke(this, args);
        
        // The Handled flag is the only success signal. Handlers must set it.
        if (!args.Handled)
        {
            Logger.LogError("Nothing handled the PDF export event");
            ToastNotification.ShowWarning(StringResources.Report_PdfExportFailed).SafeFireAndForget();
        }

        // Analytics are sent whether or not the export was handled. "Page" may be null when no
        // paper size is selected.
        var analytics = Host.App?.Ioc?.Get<IAnalytics>();
        if (analytics != null)
        {
            analytics.TrackEvent("PDF Export - Map", new Dictionary<string, string>
            {
                ["Attributes"] = AdditionalAttributes.Count.ToString(),
                ["HasLogo"] = (LogoPath != null).ToString(),
                ["Page"] = PageSetup.SelectedPaperSize?.Text,
                ["BestZoom"] = PageSetup.IsBestFitZoom.ToString(),
                ["Landscape"] = PageSetup.IsLandscape.ToString(),
                ["HighQuality"] = PageSetup.IsHighQuality.ToString(),
            });
        }
    }
}
