/*
 * Runs a dialog that names, renames or deletes a saved quick filter or report template. Each one
 * is stored as a setting under a category key, "filters" or "report_template", with the filter
 * name as the second key. OnAppeared reads the incoming message to prefill the name and decide
 * whether delete is offered. Save checks the new name for a clash and may ask before overwriting,
 * then ConfirmSave removes the old entry on a rename and writes the new one on a background task.
 * Results go back through the message: InvalidateFilters and SavedFilterName are set on it before
 * it is hidden.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Filtering;
public class SaveFilterViewModel : ScreenViewModel<SaveFilterMessage>
{
    public SaveFilterViewModel(IProjectStorage storage, ILogger logger) : base(logger)
    {
        Storage = storage;
    }

    public IProjectStorage Storage { get; }

    private AsyncRelayCommand? _closeCommand;
    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    private string? _filterName;
    /// <summary>
    /// When the value actually changes, the setter re-evaluates the save command's CanExecute, so
    /// saving turns on and off as the user types.
    /// </summary>
    public string? FilterName { get => _filterName; set { if (SetProperty(ref _filterName, value)) { _saveCommand.InvalidateCanExecute(); } } }

    private AsyncRelayCommand? _saveCommand;
    public AsyncRelayCommand SaveCommand => _saveCommand ??= new AsyncRelayCommand(Save, CanSave);

    private bool _showDelete;
    public bool ShowDelete { get => _showDelete; set => SetProperty(ref _showDelete, value); }

    private AsyncRelayCommand? _deleteCommand;
    public AsyncRelayCommand DeleteCommand => _deleteCommand ??= new AsyncRelayCommand(Delete, CanDelete);

    /// <summary>
    /// This default title is replaced only when an existing report template is being edited.
    /// </summary>
    private string? _headerText = StringResources.Filtering_SaveFilter;
    public string? HeaderText { get => _headerText; set => SetProperty(ref _headerText, value); }

    public override async Task OnAppeared(SaveFilterMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        // A non-null original name means an existing entry is being edited, so the name is
        // prefilled and deleting is offered.
        if (Message.OriginalFilterName is not null)
        {
            FilterName = Message.OriginalFilterName;
            ShowDelete = true;

            if (!Message.IsQuickFilter)
            {
                HeaderText = StringResources.Filtering_EditReportTemplateName;
            }
        }

        // A quick filter with exactly one record type filter gets a default name built from that
        // record type's name, but only when no name is set yet, so an existing name always wins.
        if (Message.QuickFilter?.Query?.RecordTypeFilters?.Length == 1)
        {
            if (string.IsNullOrEmpty(FilterName))
            {
                RecordType? record = await Storage.LookupAsync<RecordType>(Message.QuickFilter.Query.RecordTypeFilters[0]);
                FilterName = string.Format(StringResources.Filtering_FilterRecordType, record?.Name);
            }

            // Raises a change notice for Message itself so that bindings reading values from it
            // refresh.
            OnPropertyChanged(nameof(Message));
        }

        // CanDelete depends on Message, so the delete command's state is refreshed on the UI
        // thread once Message is in place.
        await Storage.App.InvokeOnUIAsync(() =>
        {
            DeleteCommand.NotifyCanExecuteChanged();
        });
    }

    private bool CanDelete()
    {
        // Uses the same test that sets ShowDelete, so the delete command is enabled only when the
        // button is shown.
        return Message?.OriginalFilterName is not null;
    }

    // This is a simple method to delete the quick filter or report template
    // and close the message.
    private async Task Delete()
    {
        // Only the confirm action's wording depends on the kind; nothing is deleted unless the
        // user picks Delete, which calls ConfirmDelete.
        var deleteMessage = Message.IsQuickFilter
            ? StringResources.SavedReports_ConfirmDeleteQuickFilter
            : StringResources.Filtering_ConfirmDeleteReportTemplate;

        await UserNotification.ShowWarning(deleteMessage, string.Format(StringResources.Filtering_DeleteTitle, Message.OriginalFilterName),
                NotificationAction.ForAction(ConfirmDelete, StringResources.Delete, true),
                NotificationAction.NoOp(StringResources.Cancel))
            ;
    }

    private void ConfirmDelete()
    {
        // Deletion runs off the calling thread, with failures passed to the logger instead of the
        // caller. The message is hidden only after the delete finishes.
        Task.Run(async () => 
        {
            if (!Message.IsQuickFilter)
            {
                await DeleteReportTemplate();
            }
            else
            { 
                await DeleteQuickFilter(); 
            }

            await Message.Hide();
        }).SafeFireAndForget(Logger);
    }

    private async Task DeleteQuickFilter()
    {
        Logger.LogInformation($"Deleting quick filter '{Message.OriginalFilterName}'");
        await Storage.DeleteSetting("filters", Message.OriginalFilterName!);
        // Tells the message owner that its saved filter lists must be reloaded.
        Message.InvalidateFilters = true;
    }

    private async Task DeleteReportTemplate()
    {
        Logger.LogInformation($"Deleting quick filter '{Message.OriginalFilterName}'");
        await Storage.DeleteSetting("report_template", Message.OriginalFilterName!);
        Message.InvalidateFilters = true;
    }

    private bool CanSave()
    {

        // Empty or whitespace-only names keep saving disabled.
        if (string.IsNullOrWhiteSpace(FilterName))
        {
            return false;
        }

        return Message is not null;
    }
    
    private async Task Save()
    {
        // An existing entry whose name did not change is simply closed, with nothing written.
        if(Message.OriginalFilterName is not null && FilterName== Message.OriginalFilterName)
        {
            // The original name did not change so no need to save.
            await Close().ConfigureAwait(false);
            return;
        }

        // Looks up the new name in the category for this kind. For example, renaming "A" to "B"
        // when "B" already exists triggers the overwrite prompt.
        bool exists;
        if(Message.IsQuickFilter)
        {
            QuickFilter? quickFilter = await Storage.GetSetting<QuickFilter>("filters", FilterName!);
            exists = quickFilter is not null;
        }
        else
        {
            ReportTemplate? reportTemplate = await Storage.GetSetting<ReportTemplate>("report_template", FilterName!);
            exists = reportTemplate is not null;
        }

        if (exists)
        {
            await UserNotification.ShowWarning(StringResources.Filtering_OverwriteExistingMessage, string.Format(StringResources.Filtering_OverwriteTitle, FilterName),
                    NotificationAction.ForAction(() => ConfirmSave().SafeFireAndForget(Logger), StringResources.Overwrite, true),
                    NotificationAction.NoOp(StringResources.Cancel))
                ;

            return;
        }

        // With no clash the save starts at once without being awaited, so Save returns before
        // anything is written.
        ConfirmSave().SafeFireAndForget(Logger);
        return;
    }
    
    private async Task ConfirmSave()
    {
        var msg = await ProgressMessage.ShowAsync(StringResources.Filtering_Saving).ConfigureAwait(false);

        try
        {
        await Task.Run(async () =>
        {
            Message.InvalidateFilters = true;

            // On a rename the old setting is deleted before the new one is saved. If the old one
            // is not found, an error toast is shown but the save still goes ahead, leaving both
            // entries.
            if(Message.OriginalFilterName is not null)
            {
                if(Message.IsQuickFilter)
                {
                    var setting = await Storage.GetSetting("filters", Message.OriginalFilterName, null);
                    if (setting is not null)
                    {
                        Logger.LogInformation($"Deleting existing {setting.Key} setting to rename from '{setting.SecondaryKey}' to '{FilterName}'");
                        await Storage.Delete(setting);
                    }
                    else
                    {
                        Logger.LogError("Failed to find existing filter to rename");
                        await ToastNotification.ShowError(string.Format(StringResources.Filtering_RenameFailedMessage, Message.OriginalFilterName));
                    }
                }
                else
                {
                    var setting = await Storage.GetSetting("report_template", Message.OriginalFilterName, null);
                    if (setting is not null)
                    {
                        Logger.LogInformation($"Deleting existing {setting.Key} setting to rename from '{setting.SecondaryKey}' to '{FilterName}'");
                        await Storage.Delete(setting);
                    }
                    else 
                    {
                        Logger.LogError("Failed to find existing filter to rename");
                        await ToastNotification.ShowError(string.Format(StringResources.Filtering_RenameFailedMessage, Message.OriginalFilterName));
                    }
                }
            }
            
            if (Message.IsQuickFilter)
            {
                await Storage.SaveSettingAsync("filters", FilterName!, Message.QuickFilter);
            }
            else
            {
                // The report name inside the template's path is set to the new name, so the stored
                // object matches the key it is saved under.
                ReportTemplate report = Message.ReportTemplate!;
                if(report.Path is not null)
                    report.Path.ReportName = FilterName!;

                await Storage.SaveSettingAsync("report_template", FilterName!, report);
            }

            // Passes the chosen name back to whoever opened the dialog.
            Message.SavedFilterName = FilterName;

        });
        }
        finally
        {
            // Runs even if saving threw, so the progress indicator is removed and the dialog
            // always closes.
            await msg.Hide().ConfigureAwait(false);
            await Close().ConfigureAwait(false); 
        }
    }

    private Task Close()
    {
        // With no message there is nothing to hide, so an already completed task is returned.
        return Message?.Hide() ?? Task.CompletedTask;
    }
}
