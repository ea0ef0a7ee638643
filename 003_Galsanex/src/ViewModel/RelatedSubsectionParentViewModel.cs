/*
 * Shows a subsection's parent record as an entry in a related-records list. The constructor passes
 * the record's icon, color and display date to the base, and tells the base whether a dialog
 * message was supplied. ViewDetails does one of two things. If there is a dialog, it hides it and
 * opens the record's details with that dialog kept for going back. Otherwise it opens the record
 * in a workspace host. Adding relationships is turned off.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

/// <summary>
/// Represents a data object in related records collection. 
/// (See RelatedDataViewModel).
/// </summary>
public class RelatedSubsectionParentViewModel : RelatedDataViewModel
{
    public RelatedSubsectionParentViewModel(Record subsectionParent, IEnumerable<ITraitDataRenderer> recordData, ScreenChangeMessage? dialogMessage = default)
        : base(StringResources.Related_ParentRecord, 
              subsectionParent.GetIcon(),
              subsectionParent.Color,
              subsectionParent.DisplayDate,
              recordData,
              dialogMessage is not null)
    {
        DialogMessage = dialogMessage;
        TargetRecord = subsectionParent;
    }

    /// <summary>
    /// Reference back to the record itself.
    /// </summary>
    public Record TargetRecord { get; }
    public ScreenChangeMessage? DialogMessage { get; }

    public override bool CanAddRelationships => false;

    public override string DisplayValue => TargetRecord.Name;

    protected override async Task ViewDetails()
    {
        // The null check on DialogMessage also lets the compiler treat the nullable property as
        // non-null inside this branch.
        if (IsDialog && DialogMessage != null)
        {
            // The dialog is hidden before the details screen opens. The details message keeps it
            // as its back-stack entry only when it is itself a RecordDetailsScreenMessage;
            // otherwise that entry is null.
            await DialogMessage.Hide();
            // Show this record's details
            var m = new RecordDetailsScreenMessage(TargetRecord) { BackStackMessage = DialogMessage as RecordDetailsScreenMessage };
            await m.Show();
        }
        else
        {
            // This path runs whenever no dialog message was given, so the record opens in a
            // workspace host.
            var m = new WorkspaceHostMessage(TargetRecord);
            await m.Show();
        }
    }

    protected override Task AddRelationship()
    {
        // This throws every time. CanAddRelationships reports false for this entry.
        throw new InvalidOperationException("Cannot add relationship to subsection parent");
    }
}
