/*
 * Builds a temporary project with a Wells type and a Depth number field, then sets a
 * NumberTraitFilterControl the way the filter screen would. The filter it produces is run through
 * a real RecordQuery and handed to a second control to reopen it. The second test checks that a
 * decimal value keeps its value when the formatting and UI cultures differ.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Tests.Storage;
using Galsanex.ViewModel.Filtering;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.ViewModels;

/// <summary>
/// A number field filter set on the filter screen becomes a trait filter of the record query the
/// search and map run.
/// </summary>
public class NumberFilterQueryTests
{
    /// <summary>A new project holding a Wells type with a Depth number field.</summary>
    private static async Task<(RecordType Wells, Trait Depth, RecordTypeTrait DepthField)> CreateWellsWithDepth(ProjectStorage storage, TempProject temp)
    {
        // The project must exist before any inserts, and the type and the trait go in before the
        // RecordTypeTrait that joins them.
        await storage.Create(temp.Info(), temp.User);
        var wells = new RecordType("Wells", 3, "#00FF00");
        var depth = new Trait("Depth", DataType.Number);
        await storage.Insert(wells);
        await storage.Insert(depth);
        var depthField = new RecordTypeTrait(wells, depth);
        await storage.Insert(depthField);
        return (wells, depth, depthField);
    }

    [Fact]
    public async Task A_range_selects_the_records_between_its_bounds_and_reopens_with_the_same_bounds()
    {
        using var temp = new TempProject();
        using var storage = new ProjectStorage(null!, null!, NullLogger.Instance);
        var (wells, depth, depthField) = await CreateWellsWithDepth(storage, temp);
        // The depths 5, 12, 30 and 40 put one record below the range, two inside it and one on its
        // upper bound.
        foreach (var (name, metres) in new[] { ("Shallow", 5L), ("Middle", 12L), ("Deep", 30L), ("Deepest", 40L) })
            await storage.Insert(new Record(name, wells, new Dictionary<RecordTypeTrait, TraitDataBase> { [depthField] = new NumberTraitData(depth, null, metres) }));

        var control = new NumberTraitFilterControl(storage, depthField, null);
        // Between is accepted for a number field, and the call reports that with true.
        Assert.True(control.SelectComparison(Comparison.Between));
        control.FirstValue = 40;
        control.SecondValue = 10;
        // The minimum may not exceed the maximum.
        Assert.False(control.IsValid);
        control.FirstValue = 10;
        control.SecondValue = 40;
        Assert.True(control.IsValid);
        // The filter is only taken once the bounds are valid.
        var filter = control.GetTraitFilter();

        var found = await new RecordQuery { TraitFilters = [filter] }.ExecuteAsync(storage);
        // Both bounds are exclusive: 40 is left out.
        Assert.Equal(new[] { "Deep", "Middle" }, found.Select(r => r.Name).Order());

        // Passing the filter back in rebuilds the control's comparison and both bounds from it.
        var reopened = new NumberTraitFilterControl(storage, depthField, filter);
        Assert.Equal((Comparison.Between, 10.0, 40.0), (reopened.SelectedComparison!.Comparison, reopened.FirstValue, reopened.SecondValue));
        // The project is closed before the using declarations dispose storage and temp.
        storage.Close();
    }

    [Fact]
    public async Task A_decimal_value_shown_in_the_box_reads_back_unchanged_when_the_culture_and_UI_culture_differ()
    {
        using var temp = new TempProject();
        using var storage = new ProjectStorage(null!, null!, NullLogger.Instance);
        var (wells, depth, depthField) = await CreateWellsWithDepth(storage, temp);

        // Both cultures are saved so the finally block can put them back even when an assertion
        // fails.
        var (culture, uiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        try
        {
            // de-DE writes 1.5 as "1,5", while en-US reads a comma as a group separator.
            // Formatting with one culture and parsing with the other could therefore turn 1.5 into
            // 15.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            var control = new NumberTraitFilterControl(storage, depthField, null) { FirstValue = 1.5 };
            // The box shows MinValue and hands the same text back.
            control.MinValue = control.MinValue;
            // Reading the value back through the text property must leave FirstValue exactly 1.5.
            Assert.Equal(1.5, control.FirstValue);
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, uiCulture);
            storage.Close();
        }
    }
}
