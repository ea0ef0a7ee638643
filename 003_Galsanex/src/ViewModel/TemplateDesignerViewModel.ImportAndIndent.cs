using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

/// <summary>
/// ViewModel for a <see cref="TemplateDesignerView"/>.
/// </summary>
public partial class TemplateDesignerViewModel : ScreenViewModel<TemplateDesignerMessage>, IRecordTypeTreeEditor, ITabItem
{
    #region Misc Implementation

    /// <summary>
    /// Handles a request to import template data from a file. Subscribers to the import request may supply the file path or cancel the request.
    /// If no template is loaded yet, the imported template becomes the current one; otherwise its data is imported into the current template.
    /// </summary>
    public virtual async Task RequestImport()
    {
        _analytics.TrackEvent("Import to Existing Template", null);
        var e = new BrowseFileEventArgs(FileFormats.Json) { Title = StringResources.TemplateDesigner_SelectTemplateFileToImport };
        await RaiseImportRequestAsync(e);
        // Not handled and no path means no subscriber supplied a file; a canceled request is
        // expected, so only an unhandled, uncanceled one is logged as an error.
        if (!e.Handled && e.Filepath is null)
        {
            if (!e.Canceled)
            {
                Logger.LogError("Nothing handled the import request");
            }

            return;
        }

        // A handled request can still leave the path null, which means the user picked nothing.
        if (e.Filepath is null)
        {
            Logger.LogInformation("No file selected to import");
            return;
        }

        // We have something to import. 
        var loadingNotification = await ProgressMessage.ShowAsync(StringResources.TemplateDesigner_ImportingTemplateData).ConfigureAwait(false);

        try
        {
            var templateData = await File.ReadAllTextAsync(e.Filepath);
            var template = ProjectTemplate.Deserialize(templateData);

            // With no current template the imported one replaces it outright and the screen
            // refreshes; otherwise the file's contents are merged into the existing template.
            if (Template is null)
            {
                Template = template;
                await Refresh();
            }
            else
            {
                await ImportTemplateData(template);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            await UserNotification.ShowError(string.Format(StringResources.TemplateDesigner_FailedToImport, Path.GetFileNameWithoutExtension(e.Filepath)), StringResources.TemplateDesigner_ImportFailed);
        }
        finally
        {
            // The progress message is hidden whether the import succeeded or failed.
            if (loadingNotification is not null)
            {
                await loadingNotification.Hide();
            }
        }
    }

    #endregion

    #region Commands

    /// <summary>
    /// Moves the selected item into its neighboring group. If the neighbor would become a new group and holds data, the user is asked to confirm first.
    /// </summary>
    private async Task Indent()
    {
        var selected = Selected;
        if (selected is null)
        {
            return;
        }

        try
        {
            var (neighbor, _, _, neighborGroup, _) = GetNeighbors(selected);

            // A neighbour group with at most one member stands in for a single leaf, so indenting
            // would turn that leaf into a new group.
            if (neighborGroup is not null && neighborGroup.GetGroup().Count() <= 1)
            {
                Logger.LogDebug("Determing if " + neighbor.Text + " has data.");

                // When the neighbour already holds data, the move is deferred to the user's
                // choice: confirming runs CreateIndentGroup, and Cancel leaves everything
                // unchanged.
                if (await TemplateManager.HasData(neighbor.Key, true).ConfigureAwait(false))
                {
                    _analytics.TrackEvent("Indent Leaf w/ Data", null);
                    await UserNotification.ShowNormal(
                        string.Format(StringResources.TemplateDesigner_GroupConfirmMessage, neighbor.Text, selected.Text, neighbor.Text),
                        string.Format(StringResources.TemplateDesigner_GroupTitle, selected.Text, neighbor.Text),
                        new[]
                        {
                            NotificationAction.ForAction(GroupFormCore, StringResources.TemplateDesigner_CreateNewGroup, true),
                            NotificationAction.NoOp(StringResources.Cancel)
                        });
                    return;
                }

                _analytics.TrackEvent("Indent Leaf NoData", null);
            }

            // A neighbour group takes precedence over the neighbour itself as the new parent; with
            // neither, the parent is left unchanged.
            if (neighborGroup is not null)
            {
                await selected.UpdateParent(neighborGroup).ConfigureAwait(false);
            }
            else if (neighbor is not null)
            {
                await selected.UpdateParent(neighbor).ConfigureAwait(false);
            }

            InvalidateSelectedItemOptions(selected);
        }
        catch (Exception ex)
        {
            await HandleRecordTypeOperationFailureAsync(ex, "indent").ConfigureAwait(false);
        }
    }

    #endregion
}
