/*
 * Rebuilds an attachment's name and optional thumbnail from a length-prefixed binary blob.
 */
using System.IO;
using System.Text;

namespace Galsanex.Storage.Migration
{
    public partial class OldAttachmentRecord
    {
        public OldAttachmentRecord(string name, byte[] thumbnail = null)
        {
            Name = name;
            Thumbnail = thumbnail;
        }

        public string Name { get; }
        public byte[] Thumbnail { get; }


        public static OldAttachmentRecord Deserialize(byte[] data)
        {
            using (var fileStream = new MemoryStream(data))
            using (var reader = new BinaryReader(fileStream, Encoding.UTF8))
            {
                // The layout is a 4-byte little-endian length, then the UTF-8 name bytes, then a
                // second 4-byte length and the thumbnail bytes. For example, "a.png" is stored
                // with length 5.
                var nameLength = reader.ReadInt32();
                string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                var thumbnailLength = reader.ReadInt32();
                // A zero thumbnail length yields a null Thumbnail rather than an empty array.
                byte[] thumbnail = thumbnailLength != 0 ? reader.ReadBytes(thumbnailLength) : null;
                return new OldAttachmentRecord(name, thumbnail);
            }
        }

    }
}
