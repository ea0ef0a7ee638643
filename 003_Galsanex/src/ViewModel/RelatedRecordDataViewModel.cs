/*
 * Shows a record linked through a relationship as a card in a related-data list, built from a
 * relationship renderer and the trait data to display. Opening details either swaps the current
 * dialog for the linked record's details screen or opens that record in a workspace host. Deletion
 * runs from the confirm action of a warning prompt: it removes the relationship's trait data, then
 * the linked record, and either hides the card or reports which deletions failed.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

public class RelatedRecordDataViewModel : RelatedDataViewModel
{
    /// <summary>
    /// The card is grouped under the relationship's field name and takes its icon, color and date
    /// from the linked record; it is a dialog card only when a dialog message is supplied.
    /// </summary>
    public RelatedRecordDataViewModel(IRelationshipRenderer relatedItem, IEnumerable<ITraitDataRenderer> recordData, ScreenChangeMessage? dialogMessage = default)
        : base(relatedItem.TraitName,
              relatedItem.TargetRecord!.GetIcon(),
              relatedItem.TargetRecord.Color,
              relatedItem.TargetRecord.DisplayDate,
              recordData,
              dialogMessage is not null)
    {
        RelatedItem = relatedItem;
        DialogMessage = dialogMessage;
    }

    public ScreenChangeMessage? DialogMessage { get; }

    public IRelationshipRenderer RelatedItem { get; }

    /// <summary>
    /// Adding relationships is switched off here, and AddRelationship below throws
    /// NotSupportedException.
    /// </summary>
    public override bool CanAddRelationships => false;

    public override string DisplayValue => RelatedItem.DisplayValue;

    private async Task ConfirmDelete()
    {
        // GroupName is the relationship's trait name passed to the base constructor, so the prompt
        // names the relationship while the title names the linked record.
        await UserNotification.ShowWarning(string.Format(StringResources.RecordMultiSelect_DeleteConfirmMessage, GroupName),
                                           $"{StringResources.Delete} {RelatedItem.TargetRecord.Name}?",
                                           NotificationAction.ForAction(() => Delete(), StringResources.Delete, true),
                                           NotificationAction.NoOp(StringResources.Cancel));
    }

    /// <summary>
    /// Will delete the entire Related Item.
    /// </summary>
    private async Task Delete()
    {
        // The whole sequence runs on a thread-pool task, and the outer await keeps the caller
        // waiting until it finishes, including any error notification.
        await Task.Run(async () =>
        {
            // Delete the subsection trait data first.
            RelatedItem.Logger.LogInformation($"Deleting subsection trait data for {RelatedItem.Trait.Name} on {RelatedItem.TargetRecord.RecordType.Name}");
            var storage = RelatedItem.Storage;
            await storage.Delete(RelatedItem.TraitData);

            // Now delete the related record.
            var deleteResult = await RecordDeletionManager.DeleteRecord(RelatedItem.TargetRecord, storage, false);
            if (deleteResult.failures?.Count > 0)
            {
                // One failure names the failed record, for example its Name; three failures report
                // only the count 3 in the multiple-failure message.
                var message = deleteResult.failures.Count == 1 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, StringResources.RelatedRecord_FailedToDeleteSingleFormat, GroupName, deleteResult.failures.First().Name)
                                                               : string.Format(System.Globalization.CultureInfo.CurrentCulture, StringResources.RelatedRecord_FailedToDeleteMultipleFormat, GroupName, deleteResult.failures.Count);
                await UserNotification.ShowError(message, StringResources.CannotDelete);
            }
            else
            {
                // This view model no longer accurately represents the current data on the underlying Record.
                IsVisible = false;
            }
        });
    }

    protected override async Task ViewDetails()
    {
        // IsDialog is true only when a dialog message was given to the constructor; the null test
        // also lets DialogMessage be used without a null warning.
        if (IsDialog && DialogMessage is not null)
        {
            var dialogMsg = new RecordDetailsScreenMessage(RelatedItem.TargetRecord);
            // A geometry details dialog stays shown and is not kept as a back-stack entry. Any
            // other dialog is hidden first, and becomes the back-stack entry only if it is a
            // RecordDetailsScreenMessage; otherwise the cast leaves it null.
            if (DialogMessage is not RecordGeometryDetailsMessage)
            {
                await DialogMessage.Hide();
                dialogMsg.BackStackMessage = DialogMessage as RecordDetailsScreenMessage;
            }
            await dialogMsg.Show();
        }
        else
        {
            // Outside a dialog, the linked record opens in a workspace host instead of a details
            // screen.
            var message = new WorkspaceHostMessage(RelatedItem.TargetRecord);
            await message.Show();
        }
    }

    protected override Task AddRelationship()
    {
        throw new System.NotSupportedException();
    }
}
