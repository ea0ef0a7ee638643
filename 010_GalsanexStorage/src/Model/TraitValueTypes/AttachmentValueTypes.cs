using System;

namespace Galsanex.Storage.Model.TraitValueTypes
{
    /// <summary>
    /// Enum for attachment value types
    /// </summary>
    public enum AttachmentValueTypes
    {
        /// <summary>
        /// Attachments traits
        /// </summary>
        Attachments = 0,

        /// <summary>
        /// Several attachments.
        /// </summary>
        List = 1
    }
}
