using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// This is a list renderer for a list of attachment trait datas.
/// </summary>
public class AttachmentListRenderer : TraitDataArrayRenderer<AttachmentTraitData, AttachmentInfo>
{
    #region Construction
    /// <inheritdoc />
    public AttachmentListRenderer(RecordData<AttachmentTraitData> recordData, IProjectStorage storage, ILogger? logger) : base(recordData, storage, logger)
    {
        // One renderer is created per value index. A null or empty Values array gives an empty
        // list, so Attachments is never null.
        if (Values is not null and {Length: > 0})
        {
            Attachments = Values.Select((_, i) => new AttachmentTraitDataRenderer(RecordData, i, Storage, Logger)).ToList();
        }
        else
        {
            Attachments = [];
        }
    }
    #endregion

    #region Methods

    /// <inheritdoc />
    protected override async Task OnLoad()
    {
        // The base loads first. The attachments then load one at a time in list order, each
        // awaited before the next starts.
        await base.OnLoad();

        // go ahead and load all attachments
        foreach (var attachment in Attachments)
        {
            await attachment.LoadAsync();
        }
    }
    #endregion

    /// <summary>
    /// Gets the list of attachment renderers.
    /// </summary>
    public IReadOnlyList<AttachmentTraitDataRenderer> Attachments { get; }

    /// <inheritdoc />
    protected override string GetDisplayValue(AttachmentInfo value, int index) => GetDisplayValueFromDisplayText(index);
}
