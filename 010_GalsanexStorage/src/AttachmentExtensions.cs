/*
 * Lists locally cached attachments one page at a time, and gives an empty async sequence for any
 * storage that does not implement the cached storage interface.
 */
using System.Collections.Generic;
using System.Linq;
using Galsanex.Storage.Model;

namespace Galsanex.Storage
{
    public static class AttachmentExtensions
    {
        public static IAsyncEnumerable<Attachment> TryEnumerateLocalAttachments(this IDataStorage storage, int skip, int take)
        {
            return storage is not ICachedDataStorage cachedStorage ? Enumerable.Empty<Attachment>().ToAsyncEnumerable() : AttachmentSqlHelper.GetAttachments(cachedStorage, skip, take);
        }
    }
}
