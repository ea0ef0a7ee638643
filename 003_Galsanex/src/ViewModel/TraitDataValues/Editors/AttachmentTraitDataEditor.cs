/*
 * Builds the attachment editor for a trait: an existing value is wrapped in a mutable copy, null
 * starts an empty value for the host's trait, and the attachment, thumbnail, file picker and media
 * services are resolved from the host app's container.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Services;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public static class AttachmentTraitDataEditor
{
    public static TraitDataEditor<MutableAttachmentTraitData> Create(IRecordValueEditor parent,
        AttachmentTraitData data)
    {
        return new AttachmentArrayEditor(parent,
            (data != null
                ? new MutableAttachmentTraitData(data)
                : new MutableAttachmentTraitData(parent.Trait, null)), parent.App.Ioc.Get<IAttachmentManager>(),
            parent.App.Ioc.Get<IThumbnailService>(), parent.App.Ioc.Get<IFilePickerService>(), parent.App.Ioc.Get<IMediaService>());
    }
}
