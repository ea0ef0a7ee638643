using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.TraitData;
using Galsanex.Services;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public static class AttachmentTraitDataEditor
{
    public static TraitDataEditor<MutableAttachmentTraitData> Create(IRecordValueEditor parent,
        AttachmentTraitData data)
    {
        // A null data starts an empty attachment value for the parent's trait; otherwise the
        // existing data is copied into a mutable wrapper so edits don't touch it until commit.
        return new AttachmentArrayEditor(parent,
            (data != null
                ? new MutableAttachmentTraitData(data)
                : new MutableAttachmentTraitData(parent.Trait, null)), parent.App.Ioc.Get<IAttachmentManager>(),
            parent.App.Ioc.Get<IThumbnailService>(), parent.App.Ioc.Get<IFilePickerService>(), parent.App.Ioc.Get<IMediaService>());
    }
}
