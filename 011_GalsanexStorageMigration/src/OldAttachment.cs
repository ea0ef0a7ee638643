using SQLite;
using System;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Table entry for the attachments associated with a record.
    /// </summary>
    [Table("Attachment")]
    public partial record OldAttachment : OldBaseModel
    {
        /// <summary>
        /// Held as base64 text. ByteData decodes it on every read, throwing when the text is null
        /// or not valid base64.
        /// </summary>
        private string _data;

        /// <summary>
        /// The base64-encoded attachment data.
        /// </summary>
        public string Data
        {
            get => _data;
            set => _data = value;
        }

        /// <summary>
        /// True to indicate that the item is to be deleted on the server side.
        /// </summary>
        private bool? _deletePending;
        /// <summary>
        /// Nullable, so an unset column reads as null, kept distinct from false.
        /// </summary>
        public bool? DeletePending { get => _deletePending; set => _deletePending = value; }

        /// <summary>
        /// True if the attachment has been uploaded to the backend.
        /// </summary>
        private bool? _isUploaded;
        public bool? IsUploaded { get => _isUploaded; set => _isUploaded = value; }

        /// <summary>
        /// Copion of the attachment data, base64-decoded.
        /// </summary>
        public byte[] ByteData => Convert.FromBase64String(Data);
    }
}
