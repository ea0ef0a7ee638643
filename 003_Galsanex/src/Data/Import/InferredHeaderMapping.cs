using System;
using System.Collections.Generic;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Represents a strongly inferred guess regarding whether an importable field is representative
    /// of an exportable <see cref="Galsanex.Storage.Model.Trait"/>.
    /// </summary>
    /// <param name="Confidence">The confidence at which the fields were inferred.</param>
    /// <param name="InferredFields">The fields which were inferred.</param>
    public record InferredHeaderMapping(HeaderMappingInferenceConfidence Confidence, IReadOnlyList<ImportableField> InferredFields)
    {
        /// <summary>
        /// Creates an <see cref="InferredHeaderMapping"/> that indicates no strong match could be found.
        /// </summary>
        public static InferredHeaderMapping NoMatch() => new(HeaderMappingInferenceConfidence.None, Array.Empty<ImportableField>());
    }
}
