using System;
using System.Linq;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// The type of column in the data.
    /// </summary>
    internal enum FormDataColumnHeaderType
    {
        /// <summary>
        /// Column represents a Form Trait value.
        /// </summary>
        Trait,
        /// <summary>
        /// A DateTime value representing the last modified time of the entire Form Record. May be null.
        /// </summary>
        Date,
        /// <summary>
        /// Column represents a value of a related Form Record's trait (RelatedTraits). The second half of the column name is a value indicating the relationship between this record and the Related Record. When it's a 1-to-1 relationship, there will be one row contributing values to this column. When it's a 1-to-many relationship then the column will contain a comma delimited list of values from the relationship. When there is no relationship to a member of that table, the cell will be null.
        /// </summary>
        RelatedTrait,
        /// <summary>
        /// This column represents the owner of the form record and will be formatted as <code>LastName, FirstName (email address)</code>.
        /// </summary>
        User,
        /// <summary>
        /// FormDataName
        /// </summary>
        FormDataName,
        /// <summary>
        /// This is a special column type that represents a value to explode into more columns. For example, the XY Trait will explode to XY_X and XY_Y columns. The will be a semi-colon delimited list of values in the cell like XY={X=values:X;Y=values:Y}. Formatting of this column's values should be done as a dictionary {XY_X=value;XY_Y=value}. When there is no value for this column, the exploded columns will contain a zero-length string value.
        /// </summary>
        ExplodedTrait,
        /// <summary>
        /// RecordMetaData
        /// </summary>
        RecordMetaData
    }
}
