/*
 * Blocks form edits in projects that sync from a master template: a non-blank master template
 * project id triggers a blocking warning and yields false, otherwise true.
 */
using System.Threading.Tasks;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;

namespace Galsanex.Services;

public static class ProjectTemplateGuards
{
    private const string ReadOnlyMessage = "This project syncs from a master template. Forms can only be edited in the master template project.";
    private const string ReadOnlyTitle = "Template is read-only";

    public static Task<bool> EnsureCanEditTemplate()
    {
        // Any null in this chain gives null storage info, which counts as editable.
        var projectManager = System.Mvvm.Current?.Ioc?.Get<IProjectManager>();
        return EnsureCanEditTemplate(projectManager?.ActiveStorageInfo);
    }

    public static async Task<bool> EnsureCanEditTemplate(Galsanex.Storage.LocalStorageInfo? storageInfo)
    {
        if (!string.IsNullOrWhiteSpace(storageInfo?.MasterTemplateProjectId))
        {
            // The first await yields another awaitable, also awaited, so false returns only after
            // it completes.
            await await BlockingUserNotification.ShowWarning(ReadOnlyMessage, ReadOnlyTitle);
            return false;
        }

        return true;
    }
}
