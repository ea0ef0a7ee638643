using System;
using System.Collections.Generic;

namespace Galsanex.Storage.Model.TraitValueTypes
{
    /// <summary>
    /// Value Types for Number Traits
    /// </summary>
    public enum NumberValueTypes
    {
        /// <summary>
        /// Number Trait Value Type
        /// </summary>
        Default = 0,

        /// <summary>
        /// Number List Trait Value Type
        /// </summary>
        List = 1,

        /// <summary>
        /// Number Rating Trait Value Type
        /// </summary>
        Rating = 2,

        /// <summary>
        /// Number Slider Trait Value Type
        /// </summary>
        Slider = 3,

        /// <summary>
        /// Number Sequence Trait Value Type
        /// </summary>
        Sequence = 4
    }
}
