using System;
using System.Collections.Generic;

namespace Galsanex.Storage.Model.TraitValueTypes
{
    /// <summary>
    /// Value Types for Link Traits
    /// </summary>
    public enum LinkValueTypes
    {
        /// <summary>
        /// Link Trait Value Type
        /// </summary>
        Default = 0,

        /// <summary>
        /// Link List Trait Value Type
        /// </summary>
        List = 1,

        /// <summary>
        /// Link Subsection Trait Value Type
        /// </summary>
        Subsection = 2,

        /// <summary>
        /// Link RelatedTable Trait Value Type
        /// </summary>
        RelatedTable = 3,

        /// <summary>
        /// Several subsection records.
        /// </summary>
        Subsections = 4
    }
}
