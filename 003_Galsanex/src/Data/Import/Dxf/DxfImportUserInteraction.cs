/*
 * Asks the user how to georeference a DXF import and shows import errors through blocking
 * notifications. ResolveCoordinateSystem picks the prompt wording from the detector's confidence
 * and offers three actions: assume WGS84, search for a system, or abort. Each action writes the
 * same captured local, which is returned once the chosen action's task has been awaited. Choosing
 * to search opens a spatial reference selector and waits for it to be hidden, turning that event
 * into an awaitable result.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorneBex.DataSync.IO.Import.Dxf;
using ProjNet.CoordinateSystems;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Galsanex.ViewModel.Configuration;
using Galsanex.Properties;

namespace Galsanex.Data.Import.Dxf;

/// <summary>
/// Implements IDxfImportUserInteraction by prompting the user through blocking notifications.
/// </summary>
public class DxfImportUserInteraction : IDxfImportUserInteraction
{
    private readonly ILogger _logger;

    /// <summary>
    /// Creates a new instance of DxfImportUserInteraction
    /// </summary>
    /// <param name="logger">Logger for diagnostic information</param>
    public DxfImportUserInteraction(ILogger logger)
    {
        // A null logger is rejected here, so every later log call can use the field without
        // checks.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Resolves the coordinate system for DXF import by prompting the user
    /// </summary>
    /// <param name="suggestedEpsg">Suggested EPSG code detected by CRS detector</param>
    /// <param name="suggestedName">Suggested CRS name detected by CRS detector</param>
    /// <param name="confidence">Confidence level of the suggestion</param>
    /// <returns>Coordinate system to use, or null to abort import</returns>
    public async Task<CoordinateSystem?> ResolveCoordinateSystem(int? suggestedEpsg, string? suggestedName, DxfCrsDetector.CrsConfidence confidence)
    {
        string message, title;
        // Each known confidence level has its own format string when a name was suggested; without
        // a name it falls back to the same unknown-system text and title as the default case.
        switch (confidence)
        {
            case DxfCrsDetector.CrsConfidence.PositiveIndication:
                (message, title) = suggestedName != null
                ? (string.Format(StringResources.DxfImport_CrsHighConfidenceFormat, suggestedName), StringResources.Import_ConfirmCoordinateSystem)
                : (StringResources.DxfImport_CrsUnknown, StringResources.Import_UnspecifiedCoordinateSystem);
                break;
            case DxfCrsDetector.CrsConfidence.Clue:
                (message, title) = suggestedName != null
                ? (string.Format(StringResources.DxfImport_CrsMediumConfidenceFormat, suggestedName), StringResources.Import_ConfirmCoordinateSystem)
                : (StringResources.DxfImport_CrsUnknown, StringResources.Import_UnspecifiedCoordinateSystem);
                break;
            case DxfCrsDetector.CrsConfidence.Possible:
                (message, title) = suggestedName != null
                ? (string.Format(StringResources.DxfImport_CrsLowConfidenceFormat, suggestedName), StringResources.Import_ConfirmCoordinateSystem)
                : (StringResources.DxfImport_CrsUnknown, StringResources.Import_UnspecifiedCoordinateSystem);
                break;
            default:
                (message, title) = (StringResources.DxfImport_CrsUnknown, StringResources.Import_UnspecifiedCoordinateSystem);
                break;
        }

        // Captured by all three actions below, so the value returned is whatever the user's choice
        // last assigned, and stays null if no action runs.
        CoordinateSystem? result = null;
        var assumeWGS84 = NotificationAction.ForAction(() =>
        {
            _logger.LogInformation("Assuming WGS84 for DXF import");
            result = ProjNet.CoordinateSystems.GeographicCoordinateSystem.WGS84;

        }, StringResources.Import_AssumeWGS84);

        // This action's task finishes only after the selector dialog has been hidden and its
        // choice stored.
        var specifyCRS = NotificationAction.ForAction(async () =>
        {
            result = await SelectSpatialReferenceAsync(suggestedEpsg);

        }, StringResources.Import_SpecifyCRS);

        var abort = NotificationAction.ForAction(() =>
        {
            _logger.LogWarning("DXF import aborted by user");
            result = null;
        }, StringResources.Abort);

        // The message and a newline are passed as the first and second arguments of the prompt
        // format.
        var userAction = await BlockingUserNotification.ShowWarning(
            string.Format(StringResources.Import_CRSProceedPrompt, message, Environment.NewLine), title, assumeWGS84, specifyCRS, abort);

        // The awaited call yields a second task, and that task is awaited here before result is
        // read and returned.
        await userAction;

        _logger.LogDebug("Coordinate system selection completed: {CRS}", result?.Name ?? "null");

        return result;
    }

    /// <summary>
    /// Shows an error message
    /// </summary>
    /// <param name="message">Error message to display</param>
    /// <param name="title">Error title</param>
    public async Task ShowError(string message, string title)
    {
        // The first await yields the notification's inner task, and the second waits for that task
        // to complete.
        await await BlockingUserNotification.ShowError(message, title);
    }

    private async Task<CoordinateSystem?> SelectSpatialReferenceAsync(int? suggestedEpsg)
    {
        var sridSelector = new SpatialReferenceSearchMessage(false, false);

        // The suggested code is only written to the debug log; the selector is not given it.
        if (suggestedEpsg.HasValue)
        {
            _logger.LogDebug("Suggested EPSG for DXF import: {Epsg}", suggestedEpsg.Value);
        }

        // TrySetResult is used so that a repeated Hidden event does not throw once a result is
        // set.
        var dismissed = new TaskCompletionSource<CoordinateSystem?>();
        sridSelector.Hidden +=(o, e) =>
        {
            if (sridSelector.SelectedSystem != null)
            {
                _logger.LogInformation("User selected CRS: {CRS}", sridSelector.SelectedSystem.Name);
                dismissed.TrySetResult(sridSelector.SelectedSystem);
            }
            else
            {
                _logger.LogWarning("No CRS selected for DXF import");
                dismissed.TrySetResult(null);
            }
        };

        // Showing the selector and waiting for it to be hidden are awaited separately; the method
        // returns only after Hidden has set the result.
        await sridSelector.Show();
        return await dismissed.Task;
    }
}
