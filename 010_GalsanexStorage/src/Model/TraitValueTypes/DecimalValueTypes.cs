using System;
using System.Collections.Generic;

namespace Galsanex.Storage.Model.TraitValueTypes
{
    /// <summary>
    /// Value Types for Decimal Traits
    /// </summary>
    public enum DecimalValueTypes
    {
        /// <summary>
        /// Decimal Trait
        /// </summary>
        Default = 0,

        /// <summary>
        /// Decimal List Trait
        /// </summary>
        List = 1
    }
}
