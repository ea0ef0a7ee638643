/*
 * First report-wizard step. It offers a custom report path and a saved-template path, and each
 * command picks the next step and reuses the existing Next step when it already has the needed
 * type. On non-desktop platforms where at least one attachment trait exists, it listens for
 * screen-change previews. When a spatial reference search screen is requested, the wizard hides
 * itself and reshows once that screen hides. After the host has closed, any other screen request
 * unhooks the listener.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.ViewModel.ReportWizard;

public class StartReportWizardStep : GenerateReportWizardStep
{
    private AsyncRelayCommand? _customReportCommand;
    private AsyncRelayCommand? _savedReportsCommand;

    public StartReportWizardStep(GenerateQuickReportViewModel host)
        : base(host)
    {
    }

    private bool _spatialSearchHooked;

    protected override async Task Load()
    {
        await base.Load();

        if (App.Platform != ApplicationPlatform.Desktop)
        {
            // Limit 1 is enough because only the existence of such a trait matters.
            var tilesets = 
                await Storage.GetTraits(new TraitQuery {DataType = DataType.Attachment, Limit = 1});
            
            if (tilesets.Count > 0)
            {
                // The flag lets Dispose unsubscribe only after a subscription. Removing a handler
                // that is already gone is a no-op, so the self-unsubscribe below does no harm.
                _spatialSearchHooked = true;
                ScreenChangerHub.PreviewShowScreenRequested += OnPreviewScreenChange;
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (_spatialSearchHooked)
        {
            ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewScreenChange;
        }
    }

    private void OnPreviewScreenChange(object? sender, PreviewScreenRequestEventArgs e)
    {
        // Captured now because OnHidden runs later, after the host may have moved on.
        var currentMessage = Host.Message;
        if (e.Request.Message is SpatialReferenceSearchMessage msg)
        {
            //hide ourselves while we change CRS
            void OnHidden(object? o, AsyncEventArgs args)
            {
                // A one-shot handler. It removes itself, sets SkipReload before reshowing, resets
                // the view context and makes this step current again.
                Logger.LogInformation("Re-showing report wizard after selecting CRS");
                Host.SkipReload = true;
                args.HandleAsync(async () => { await currentMessage!.Show(); }).SafeFireAndForget(Logger);
                msg.Hidden -= OnHidden;

                currentMessage!.ViewContext = ViewContext.None;
                Host.CurrentWizardStep = this;
            }

            msg.Hidden += OnHidden;

            // The view context is changed before hiding, so the hide happens with it set.
            currentMessage!.ViewContext = ViewContext.CleanOnMain;
            e.HandleAsync(async () => { await currentMessage.Hide(); }).SafeFireAndForget(Logger);
        }
        else if (currentMessage?.IsShowing != true && e.Request.Message is not GenerateQuickReportMessage)
        {
            // Once the host is not showing, any request except another report message stops
            // further listening.
            Logger.LogDebug("Unsubscribing from preview screen changes after host hide");
            ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewScreenChange;
        }
    }

    public AsyncRelayCommand SavedReportsCommand =>
        _savedReportsCommand ??= new AsyncRelayCommand(LoadSavedReports);

    public AsyncRelayCommand CustomReportCommand =>
        _customReportCommand ??= new AsyncRelayCommand(StartCustomReportWizard);

    private async Task StartCustomReportWizard()
    {
        GenerateReportWizardStep next;
        // Report items lead to record details. Otherwise exactly one related record type leads to
        // its details step. Several related types or none lead to the overview.
        if (Host.ReportItems?.Count > 0)
            next = Next as RecordDetailsStep ?? new RecordDetailsStep(this);
        else if (Host.Level1RelatedRecordTypes?.Count > 0)
        {
            if (Host.Level1RelatedRecordTypes.Count == 1)
                next = Next as RelatedRecordTypeDetailsStep ?? new RelatedRecordTypeDetailsStep(this);
            else
                next = Next as ReportOverviewStep ?? new ReportOverviewStep(this);
        }
        else
            next = Next as ReportOverviewStep ?? new ReportOverviewStep(this);

        // ConfigureAwait(false) means the tracking call below may run off the original context.
        await GoNext(next).ConfigureAwait(false);
        
        Host.App.TrackEvent("Customize Report");
    }

    private async Task LoadSavedReports()
    {
        if (!Host.AllowExistingTemplate)
        {
            // When templates are not allowed, the user is warned and the method returns without
            // navigating or tracking.
            await UserNotification.ShowWarning(StringResources.Report_SavedTemplatesNotAvailable,
                StringResources.Report_SavedTemplatesNotAvailableTitle);
            Logger.LogError("Selecting existing report template is not allowed");
            return;
        }

        var next = Next as SavedReportsStep ?? new SavedReportsStep(Host, this);
        await GoNext(next).ConfigureAwait(false);

        Host.App.TrackEvent("Load Saved Reports");
    }
}
