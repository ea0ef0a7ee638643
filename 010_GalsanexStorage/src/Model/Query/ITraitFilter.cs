/*
 * Read-only description of one trait filter: the trait and its optional data type, a comparison
 * and value, logic operators, and nested TraitFilter objects; only DisplayName is settable.
 */
using System;
using System.Collections.Generic;
using Galsanex.Storage.Model.Logic;

namespace Galsanex.Storage.Model.Query
{
    public interface ITraitFilter
    {
        string TraitId { get; }

        DataType? TraitDataType { get; }

        Comparison Comparison { get; }

        object Value { get; }

        LogicOperator ChainLogic { get; }

        LogicOperator? NestedLogic { get; }

        IReadOnlyList<TraitFilter> NestedFilters { get; }

        string DisplayName { get; set; }
    }
}
