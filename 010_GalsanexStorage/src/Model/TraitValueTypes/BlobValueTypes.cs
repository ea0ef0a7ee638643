using System;
using System.Collections.Generic;

namespace Galsanex.Storage.Model.TraitValueTypes
{
    /// <summary>
    /// Enum for BLOb  value types; same types as <see cref="StringValueTypes"/> but with BLOb as DataType.
    /// </summary>
    public enum BlobValueTypes
    {
        /// <summary>
        /// Default BLOb trait, allows a single BLOb column to be stored in the trait
        /// </summary>
        Default = 0,

        /// <summary>
        /// List BLOb trait, allows multiple values to be stored in the trait
        /// </summary>
        List = 1
    }
}
