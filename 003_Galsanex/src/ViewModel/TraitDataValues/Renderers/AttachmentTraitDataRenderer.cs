using System.Threading.Tasks;
using Galsanex.Data;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// Renders one attachment of an attachment trait: its file name and thumbnail, and whether the
/// file is already stored on this device.
/// </summary>
public class AttachmentTraitDataRenderer : TraitDataItemRenderer<AttachmentTraitData, AttachmentInfo>
{
    private bool? _isDownloadedLocal;

    public AttachmentTraitDataRenderer(RecordData<AttachmentTraitData> recordData, int index, IProjectStorage storage, ILogger logger)
        : base(recordData, storage, logger, index)
    { }

    /// <summary>
    /// Attachments are always shown as a list, which holds one renderer per attachment (the record
    /// details and the attachment export look for the list renderer).
    /// </summary>
    public static TraitDataRenderer Create(RecordData<AttachmentTraitData> recordData, IProjectStorage storage, ILogger logger)
    {
        return new AttachmentListRenderer(recordData, storage, logger);
    }

    public string? FileName => Value?.Name ?? DisplayValue;

    public byte[]? Thumbnail => Value?.Thumbnail;

    public bool HasThumbnail => Thumbnail != null;

    public bool? IsDownloadedLocal
    {
        get => _isDownloadedLocal;
        private set => SetProperty(ref _isDownloadedLocal, value);
    }

    protected override async Task OnLoad()
    {
        IAttachmentManager attachmentManager = App.Ioc.Get<IAttachmentManager>();
        IsDownloadedLocal = await attachmentManager.HasLocal(TraitData, Index).ConfigureAwait(false);
    }
}
