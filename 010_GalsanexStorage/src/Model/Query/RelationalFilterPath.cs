using System;
using System.Linq;

namespace Galsanex.Storage.Model.Query
{
    /// <summary>
    /// A code for searching for a specific trait at a specific path
    /// </summary>
    /// <param name="TraitPath">The traitId which should be present at the specified path</param>
    /// <param name="SourceRecordTypeId">Where the path should begin. Must be a valid child record type of <see cref="SourceRecordTypeId"/></param>
    public record RelationalFilterPath(string TraitPath, string SourceRecordTypeId)
    {
        /// <summary>
        /// The text to use for Trait Path separation
        /// </summary>
        public const string Separator = "|";

        /// <summary>
        /// Decoding a returned path string to Trait Ids
        /// </summary>
        /// <param name="combinedTraitPath">The combined string of a path</param>
        /// <returns>The list of Traits present in the path</returns>
        public static string[] GetTraitIdsFromPathString(string combinedTraitPath) => combinedTraitPath.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Encode a list of traitIds as a path string
        /// </summary>
        /// <param name="traitId">Trait 0</param>
        /// <param name="traitIds">Trait 1..n</param>
        /// <returns>The encoded string of the path</returns>
        public static string ToTraitPathString(string traitId, params string[] traitIds) => String.Join(Separator, new[] { traitId }.Concat(traitIds));

        /// <summary>
        /// Encode a list of traitIds as a path string
        /// </summary>
        /// <param name="trait">Trait 0</param>
        /// <param name="traits">Trait 1..n</param>
        /// <returns>The encoded string of the path</returns>
        public static string ToTraitPathString(Trait trait, params Trait[] traits) => String.Join(Separator, new string[]{ trait.Id }.Concat(traits.Select(t => t.Id)));
    }
}
