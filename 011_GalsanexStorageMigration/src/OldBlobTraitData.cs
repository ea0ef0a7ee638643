using SQLite;
using System;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Defines a record trait that is a blob.
    /// </summary>
    [Table("BlobTraitData")]
    public record OldBlobTraitData : OldTraitData
    {

        private string _value;

        /// <summary>
        /// Base 64 encoded value.
        /// </summary>
        public string Value
        {
            get => _value;
            set => _value = value;
        }

        /// <summary>
        /// Decodes on each read, and throws if Value is null or not valid base64.
        /// </summary>
        public byte[] Data => Convert.FromBase64String(Value);
    }
}
