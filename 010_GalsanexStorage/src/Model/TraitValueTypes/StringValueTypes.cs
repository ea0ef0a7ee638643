using System;
using System.Collections.Generic;

namespace Galsanex.Storage.Model.TraitValueTypes
{
    /// <summary>
    /// Value Types for String Traits
    /// </summary>
    public enum StringValueTypes
    {
        /// <summary>
        /// Default string trait value type
        /// </summary>
        Default = 0,

        /// <summary>
        /// String list trait value type, allows multiple string values in a single trait
        /// </summary>
        List = 1,

        /// <summary>
        /// Text value type, allows HTML data in the value, rich text.
        /// </summary>
        RichText = 2,

        /// <summary>
        /// Image asset picker for <see cref="ProjectAttachment"/> that are images.  Does not render the image in the file picker.
        /// </summary>
        ImageAssetList = 3,

        /// <summary>
        /// Pick List: Similar to <see cref="StringValueTypes.List"/>, but displays values in a modal dialog for the user to pick from
        /// </summary>
        PickList = 5,

        /// <summary>
        /// Multiline text, displays as read-only in UI.  Used when the string will likely exceed 255 chars
        /// </summary>
        MultilineText = 7,

        /// <summary>
        /// URL value.
        /// </summary>
        Url = 8,

        /// <summary>
        /// Readonly Text, but is populated at runtime
        /// </summary>
        ReadonlyText = 9,

        /// <summary>
        /// Modal dialog for selecting a single value from a list
        /// </summary>
        SelectList = 10,

        /// <summary>
        /// Modal dialog for selcting multiple values from a list
        /// </summary>
        Checkboxes = 11,

        /// <summary>
        /// Numeric text trait
        /// </summary>
        NumericText = 12
    }
}
