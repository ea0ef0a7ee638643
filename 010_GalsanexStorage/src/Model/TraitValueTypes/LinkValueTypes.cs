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
        Subsections = 4,

        /// <summary>
        /// Link to an associated parent record; the trait can be switched to an associated child.
        /// </summary>
        AssociatedParent = 5,

        /// <summary>
        /// Link to an associated child record.
        /// </summary>
        AssociatedChild = 6,

        /// <summary>
        /// Link to an associated sibling record.
        /// </summary>
        AssociatedSibling = 7,

        /// <summary>
        /// Link that looks up an associated record.
        /// </summary>
        AssociatedLookup = 8
    }
}
