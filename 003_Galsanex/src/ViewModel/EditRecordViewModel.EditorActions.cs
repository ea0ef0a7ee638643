/*
 * Carries out the editor-level actions of the record editing screen: stepping aside for another
 * screen, syncing the custom key list, finishing the load once a record type is chosen, advancing
 * through subsection tabs and fields, cancelling, and opening the style editor. When a different
 * screen is about to show, a record that is not being edited is soft-saved first. This screen is
 * then hidden and shown again once that other screen hides. Loading runs on the thread pool behind
 * a progress indicator.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Windows.Input;
using Azure;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Abstractions;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

public partial class EditRecordViewModel : ScreenViewModel<EditRecordMessage>, IRecordEditor
{
    /// <summary>
    /// Requests for another EditRecordMessage are ignored, so only a different screen displaces
    /// this one.
    /// </summary>
    private async void OnShowScreenRequest(object? sender, PreviewScreenRequestEventArgs e)
    {
        if (e.Request.Message is EditRecordMessage)
            return;

        if (Message is { } msg)
        {
            if (!IsEdit)
                await SoftSave("");

            await msg.TryHide();

            // The handler removes itself, so it reacts to just one foreign screen request.
            ScreenChangerHub.PreviewShowScreenRequested -= OnShowScreenRequest;

            e.Request.Message.AfterHidden(async m =>
            {
                await msg.Show();
            });
        }
    }

    /// <summary>
    /// Updates CustomKeys in place, index by index: an item is replaced only when its Key differs,
    /// extra new items are appended, and surplus items are removed from the end. With 3 current
    /// keys and 1 new one, count is 3: index 0 is compared, and indexes 1 and 2 each remove the
    /// last item, leaving 1.
    /// </summary>
    public void SetCustomKeyList(List<MenuItem<CustomKey>> newKeys)
    {
        var count = Math.Max(newKeys.Count, CustomKeys.Count);
        for (var i = 0; i < count; i++)
        {
            if (newKeys.Count > i)
            {
                if (CustomKeys.Count > i)
                {
                    if (CustomKeys[i].Key != newKeys[i].Key)
                    {
                        CustomKeys[i] = newKeys[i];
                    }
                }
                else
                {
                    CustomKeys.Add(newKeys[i]);
                }
            }
            else
            {
                CustomKeys.RemoveAt(CustomKeys.Count - 1);
            }
        }
        OnPropertyChanged(nameof(ShowCustomKeys));
    }

    /// <summary>
    /// Returns the first editor whose trait Id equals the data's TraitId, or null when none
    /// matches.
    /// </summary>
    public RecordValueEditor? GetControl(ITraitData traitData)
    {
        return RecordTraits.FirstOrDefault(x => x.Trait.Id == traitData.TraitId);
    }

    private async ValueTask OnRecordTypeSelected(RecordTypeSelectorMessage msg)
    {
        // A null selection means no record type was chosen, so the screen hides and disposes
        // itself instead of loading.
        if (msg.Selected == null)
        {
            await Hide().ConfigureAwait(false);
            Dispose();
            return;
        }

        var progress = await ProgressMessage.ShowAsync().ConfigureAwait(false);

        // FinishLoad runs off the caller's thread; on failure the error is logged and shown, and
        // the progress indicator is hidden on both paths.
        await Task.Run(async () =>
        {
            try
            {
                await FinishLoad(msg.Selected).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                await UserNotification.ShowError(ex.Message, Galsanex.Properties.StringResources.EditRecord_LoadFailed);
                // Hides the progress indicator after logging and notifying the user, then stops
                // when loading fails.
                await progress.Hide().ConfigureAwait(false);
                return;
            }

            await progress.Hide().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    #region Form Mutation/ Save 

    private async Task AdvanceEditor()
    {
        var subsectionParent = Message?.SubsectionParent.Item2;
        if (subsectionParent is not null)
        {
            // Starts at the tab after the parent's current TabIndex and skips tabs that are not
            // showing. With TabIndex 1 and tab 2 hidden, tab 3 is selected.
            var i = subsectionParent.TabIndex + 1;
            while (subsectionParent.SubsectionTraits.Count > i && !subsectionParent.SubsectionTraits[i].IsShowing)
            {
                i++;
            }
            if (subsectionParent.SubsectionTraits.Count > i)
            {
                Logger.LogInformation("Advancing to next subsection");
                await subsectionParent.SubsectionTraits[i].SelectCommand.ExecuteAsync();
                return;
            }

            // With no later tab, a parent that is itself a subsection moves to its own parent's
            // next tab, without skipping hidden ones.
            if (subsectionParent.PresentAsSubsection)
            {
                var grandreParent = subsectionParent.Message?.SubsectionParent.Item2;
                if (grandreParent?.SubsectionTraits is not null)
                {
                    var j = grandreParent.TabIndex + 1;
                    if (grandreParent.SubsectionTraits.Count > j)
                    {
                        await grandreParent.SubsectionTraits[j].SelectCommand.ExecuteAsync();
                        return;
                    }
                }
            }
            else
            {
                Logger.LogInformation("Reached end of recordType. No more subsection tabs to auto-advance");
            }
        }

        // Also reached when no later tab exists: an empty selection moves to the first visible
        // field, otherwise the selection is cleared.
        if (Selected == null)
        {
            Selected = VisibleFormFields?.FirstOrDefault();
        }
        else
        {
            Logger.LogInformation("Reached the last field of the recordType");
            Selected = null;
        }
    }

    private async Task CancelEdit()
    {
        // Only a soft-saved record that is new, not one being edited, is deleted on cancel.
        if (IsSoftSaved && !IsEdit)
        {
            Logger.LogWarning($"Deleting soft-save of {Record.Name} because it was canceled");
            await DeleteSoftSave();
        }

        await Hide();
    }

    #endregion // Form Mutation/ Save

    #region Style Screen

    private void EditStyle(StyleMetaData? style)
    {
        if (style is null) return;

        // The trait list falls back to empty when RecordTraits is null.
        var screen = EditStyleMessage.Create(RecordTraits?.Select(t => t.Trait) ?? [], FinalRecordType!, style);

        // The style is written back only when the style screen is hidden, and Color and Icon are
        // refreshed to show it.
        screen.Hidden += (sender, e) =>
        {
            Record.Style = screen.StyleToEdit;
            OnPropertyChanged(nameof(Color));
            OnPropertyChanged(nameof(Icon));
        };

        screen.Show();
    }

    #endregion // Style Screen
}
