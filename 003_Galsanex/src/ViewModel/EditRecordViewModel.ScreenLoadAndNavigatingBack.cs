/*
 * Loads the record-editing screen and handles leaving it or stepping backwards through its fields.
 * LoadScreen first stores the incoming message through InitializeScreen, so FinalRecordType is set
 * before the loading text is built. It then pauses storage syncing, shows a progress message
 * unless the request is headless, and runs Load, reporting any failure to the user. NavigatingBack
 * lets subscribers and OnNavigateBack handle a back request first, and only then checks for
 * soft-saved or changed fields that need a save-or-discard prompt. RetreatToPreviousField walks
 * back through the visible subsection tabs of the parent screen, and of its parent, before falling
 * back to this screen's own selection.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Observer = System.IObserver<object>;
using System.Collections.Immutable;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mvvm.Core.Notification;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel;

public partial class EditRecordViewModel : ScreenViewModel<EditRecordMessage>, IRecordEditor
{
    /// <summary>
    /// Initialization runs before the progress message so that FinalRecordType is available for the
    /// loading text.
    /// </summary>
    /// <summary>
    /// Takes the message the screen shows, so its record types, and with them the loading text,
    /// are known before the form loads.
    /// </summary>
    private Task InitializeScreen(EditRecordMessage message)
    {
        Message = message;
        BulkAddOriginData = message.BulkAddOriginData;
        IsDialog = message.Type == ScreenRequestType.ShowDialog;
        // Bindings to PresentAsSubsection and Icon are told to re-read them now that the message
        // is stored.
        OnPropertyChanged(nameof(PresentAsSubsection));
        OnPropertyChanged(nameof(Icon));
        return Task.CompletedTask;
    }

    private async Task LoadScreen(EditRecordMessage message)
    {
        await InitializeScreen(message).ConfigureAwait(false);
        Storage.SyncingPaused = true;
        // Headless requests show no progress UI, so loading stays null and the finally block skips
        // Hide.
        ProgressMessage? loading = message.Headless
                                       ? null
                                       : await ProgressMessage.ShowAsync(String.Format(StringResources.EditRecord_LoadingForm, FinalRecordType?.Name)).ConfigureAwait(false);

        var currentUser = Storage.CurrentUser;
        // Field customization needs a signed-in user whose role grants EditForms, and even then it
        // stays off for Dialog requests; otherwise AllowCustomizeFields keeps its previous value.
        if (currentUser != null && currentUser.Role.GetPermissions().HasFlag(Permissions.EditForms))
        {
            AllowCustomizeFields = Message.Type != ScreenRequestType.Dialog;
        }

        LoadProgress = loading;

        try
        {
            // The inner try turns a failed Load into a logged error and an error dialog rather
            // than an exception from LoadScreen, and the outer finally still hides the progress
            // message afterwards.
            try
            {
                await Load(message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                await UserNotification.ShowError(e.Message, StringResources.EditRecord_LoadFailed);
            }
        }
        finally
        {
            if (loading != null)
            {
                await loading.Hide().ConfigureAwait(false);
            }

            // Cancel's availability can depend on the load state, so it is re-evaluated once
            // loading ends. (As an IRelayCommand: the ICommand extension raises only the other library's commands.)
            ((IRelayCommand)CancelCommand).InvalidateCanExecute();
        }
    }

    public async Task NavigatingBack(BackNavigationArgs args)
    {
        // Preview subscribers and OnNavigateBack can each mark args handled, and once one does, no
        // save check or hiding happens here.
        RaisePreviewNavigateBack(args);
        await OnNavigateBack(args).ConfigureAwait(false);
        if (args.Handled)
        {
            return;
        }

        // With no traits the method returns without prompting or raising Hiding.
        if (RecordTraits == null)
        {
            Logger.LogWarning("Form data screen had no recordType traits");
            return;
        }

        if (IsSoftSaved)
        {
            // cancel navigation so we can prompt for save before leaving
            PromptSaveDiscard(args);
        }
        else
        {
            // RecordTraits not-null; checked above.
            foreach (var proxy in RecordTraits)
            {

                // Prevent the app from backing up if there are any unsaved changes
                if (proxy.TraitData is { HasChangesAfterLoad: true } && proxy != _prePopulatedContextField)
                {
                    // The pre-populated context field is skipped even when changed. The first
                    // other changed field triggers the prompt and ends the scan, so Hiding is not
                    // raised.
                    Logger.LogInformation($"Navigate back prevented because {proxy.TraitData.TraitName} had unsaved changes");
                    PromptSaveDiscard(args);
                    return;
                }
            }

            // Call Hiding here to give the TextBox a chance to cleanup its validation tasks
            RaiseHiding();
        }
    }

    /// <summary>
    /// Moves selection one step back: to the nearest earlier visible subsection tab of the parent,
    /// to the parent's main tab, to the grandparent's tabs, or within this screen.
    /// </summary>
    private async Task RetreatToPreviousField()
    {
        var parent = Message?.SubsectionParent.Item2;
        if (parent != null)
        {
            // Scans back from the tab before this one. With TabIndex 3, tab 2 hidden and tab 1
            // showing, index ends at 1. If no earlier tab shows, or TabIndex is 0, it ends at -1.
            int index = parent.TabIndex - 1;
            for (; index >= 0; index--)
            {
                if (parent.SubsectionTraits[index].IsShowing)
                {
                    break;
                }
            }

            if (index >= 0)
            {
                Logger.LogInformation("Retreating to previous subsection");
                await parent.SubsectionTraits[index].SelectCommand.ExecuteAsync();
                // When the newly current tab is an editor screen, its last field is selected, so
                // retreating continues from the end of that tab.
                if (parent.CurrentSubsectionTab is EditRecordViewModel parentTab)
                {
                    await parentTab.SelectLastField();
                }

                return;
            }

            // -1 means no earlier tab is showing, so the parent's main tab is shown through
            // ShowTab(null) and its last field selected.
            if (index == -1)
            {
                Logger.LogInformation("Retreating to main tab");
                await parent.ShowTab(null);
                await parent.SelectLastField();
                return;
            }

            // Only reached when index started below -1, that is, when parent.TabIndex is negative.
            // The same backward scan then runs on the grandparent from its own TabIndex.
            if (parent.PresentAsSubsection)
            {
                var grandparent = parent.Message?.SubsectionParent.Item2;
                if (grandparent?.SubsectionTraits != null)
                {
                    int parentIndex = grandparent.TabIndex - 1;
                    for (; parentIndex >= 0; parentIndex--)
                    {
                        if (grandparent.SubsectionTraits[parentIndex].IsShowing)
                        {
                            break;
                        }
                    }

                    if (parentIndex >= 0)
                    {
                        await grandparent.SubsectionTraits[parentIndex].SelectCommand.ExecuteAsync();
                        if (grandparent.CurrentSubsectionTab is EditRecordViewModel grandparentTab)
                        {
                            await grandparentTab.SelectLastField();
                        }

                        return;
                    }

                    if (parentIndex == -1)
                    {
                        await grandparent.ShowTab(null);
                        await grandparent.SelectLastField();
                        return;
                    }
                }
            }
            else
            {
                Logger.LogInformation("Reached beginning of recordType. No more subsection tabs to auto-retreat");
            }
        }

        // Reached whenever no branch above returned. If nothing is selected, the last field is
        // selected. Otherwise the selection is cleared, so the next call selects the last field
        // again.
        if (Selected == null)
        {
            await SelectLastField();
            return;
        }

        Logger.LogInformation("Reached the first field of the recordType");
        Selected = null;
    }
}
