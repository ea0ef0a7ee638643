/*
 * Contract for managing attachments. It creates attachments with or without a content stream and
 * deletes them by object or by id. It fetches an attachment by trait data and index, checks
 * whether a local copy exists, lists trait data and index pairs that lack one, and pushes changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data
{
    public interface IAttachmentManager
    {
        Task Create(Galsanex.Storage.Model.Attachment attachment);
        Task Create(Galsanex.Storage.Model.Attachment attachment, Stream stream);
        Task Delete(Galsanex.Storage.Model.Attachment attachment);
        Task Delete(string attachmentId);
        Task<List<(AttachmentTraitData data, int attachmentIndex)>> FindAttachmentsWithoutLocalCopy(CancellationToken cancellationToken);
        Task<Galsanex.Storage.Model.Attachment> Get(AttachmentTraitData data, int index);
        Task<Galsanex.Storage.Model.Attachment> Get(AttachmentTraitData data, int index, CancellationToken cancellationToken);
        Task<bool> HasLocal(string attachmentId);
        Task<bool> HasLocal(AttachmentTraitData data, int index);
        Task Push();
    }
}
