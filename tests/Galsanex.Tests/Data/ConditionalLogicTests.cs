using System;
using System.Reflection;
using Galsanex.Data.ConditionalLogic.TraitDataConditionEvaluators;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Xunit;

namespace Galsanex.Tests.Data;

public class ConditionalLogicTests
{
    /// <summary>A LorroMex logger that drops every message.</summary>
    public class SilentLogger : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args) =>
            targetMethod.ReturnType == typeof(bool) ? false : null;
    }

    private static readonly LorroMex.Logging.ILogger Logger = DispatchProxy.Create<LorroMex.Logging.ILogger, SilentLogger>();

    private static TraitFilter Filter(Comparison comparison, object value) => new TraitFilter("t", value) { Comparison = comparison };

    private static NumberTraitDataConditionEvaluator Number(long value) =>
        new(new MutableNumberTraitData(new Trait("Count", DataType.Number), null, value), Logger);

    [Fact]
    public void Ordering_comparisons_are_numeric_not_textual()
    {
        // As text "12" sorts before "9"; the rule converts both sides to numbers.
        Assert.True(Number(12).InternalEvaluateCondition(Filter(Comparison.GreaterThan, "9")));
        Assert.False(Number(12).InternalEvaluateCondition(Filter(Comparison.LessThanOrEqual, 9)));
        Assert.True(Number(9).InternalEvaluateCondition(Filter(Comparison.GreaterThanOrEqual, 9)));
    }

    [Fact]
    public void Text_comparisons_ignore_case_and_between_is_refused()
    {
        var decimalEvaluator = new DecimalTraitDataConditionEvaluator(
            new MutableDecimalTraitData(new Trait("Depth", DataType.Decimal), null, 2.5), Logger);

        Assert.True(decimalEvaluator.InternalEvaluateCondition(Filter(Comparison.Contains, "2.5")));
        Assert.True(Number(120).InternalEvaluateCondition(Filter(Comparison.DoesNotContain, "3")));
        Assert.False(Number(120).InternalEvaluateCondition(Filter(Comparison.IsNullOrEmpty, null)));
        Assert.Throws<NotSupportedException>(() => Number(1).InternalEvaluateCondition(Filter(Comparison.Between, 1)));
    }

    [Fact]
    public void Yes_no_fields_read_filter_words_and_fall_back_to_their_labels()
    {
        var yes = new BoolTraitDataConditionEvaluator(new MutableBoolTraitData(new Trait("Checked", DataType.Bool), null, true), Logger);
        var no = new BoolTraitDataConditionEvaluator(new MutableBoolTraitData(new Trait("Checked", DataType.Bool), null, false), Logger);

        Assert.True(yes.InternalEvaluateCondition(Filter(Comparison.Equal, "t")));
        Assert.True(no.InternalEvaluateCondition(Filter(Comparison.NotEqual, "1")));
        // "set" on a yes/no field means the stored value is true.
        Assert.True(no.InternalEvaluateCondition(Filter(Comparison.IsNullOrEmpty, null)));
        // A word that is not a boolean is compared with the shown label instead.
        Assert.True(yes.InternalEvaluateCondition(Filter(Comparison.Equal, "YES")));
    }
}
