/*
 * Tests RecordQuery in two ways. Executed against real storage, a query with selected record ids
 * returns only those records, sorted by name. Matches compares two queries by their criteria, not
 * by array identity, and can leave out the limit or chosen trait filters from the comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Tests.Storage;
using Xunit;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.Search;

public class SearchQueryTests
{
    [Fact]
    public async Task A_record_selection_filter_returns_only_the_picked_records()
    {
        using var temp = new TempProject();
        using var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var trees = new RecordType("Tree", 3, "#00FF00");
        await storage.Insert(trees);
        var records = new List<Record>();
        foreach (var name in new[] { "Oak", "Birch", "Elm" })
        {
            var record = new Record(name, trees, new Dictionary<RecordTypeTrait, TraitDataBase>(), DateTimeOffset.UtcNow);
            await storage.Insert(record);
            records.Add(record);
        }

        // SelectedRecordIds keeps only Oak and Elm. SortOption.Name orders them alphabetically,
        // which puts Elm before Oak.
        var picked = await new RecordQuery
        {
            SelectedRecordIds = new[] { records[0].Id, records[2].Id },
            SortOption = SortOption.Name
        }.ExecuteAsync(storage);

        Assert.Equal(new[] { "Elm", "Oak" }, picked.Select(r => r.Name));
    }

    [Fact]
    public void Queries_match_on_their_criteria_not_on_array_instances_and_the_limit_and_filters_count_only_as_asked()
    {
        var species = new TraitFilter("species", "Oak") { TraitDataType = DataType.String };
        // A filter with no trait id and a GeoSpatial type is the shape that IsViewportFilter
        // recognises below.
        var viewport = new TraitFilter(null, "Viewport") { TraitDataType = DataType.GeoSpatial };
        var last = new RecordQuery { SearchString = "oak", RecordTypeFilters = new[] { "tree" }, TraitFilters = new[] { species }, Limit = 100 };

        // The arrays here are new instances with the same contents, so a true result shows that
        // Matches compares contents.
        Assert.True(new RecordQuery { SearchString = "oak", RecordTypeFilters = new[] { "tree" }, TraitFilters = new[] { species }, Limit = 100 }.Matches(last));
        Assert.False(new RecordQuery { SearchString = "elm", RecordTypeFilters = new[] { "tree" }, TraitFilters = new[] { species }, Limit = 100 }.Matches(last));
        // A null query never matches.
        Assert.False(last.Matches(null));

        // The with expression copies `last` and changes only Limit. The default comparison
        // includes the limit, so it fails, and includeLimit: false makes it pass.
        var nextPage = last with { Limit = 200 };
        Assert.False(nextPage.Matches(last));
        Assert.True(nextPage.Matches(last, includeLimit: false));

        var panned = last with { TraitFilters = new[] { species, viewport } };
        Assert.False(panned.Matches(last));
        // The predicate chooses which trait filters take part in the comparison. Leaving out the
        // viewport filter makes both filter lists equal again.
        Assert.True(panned.Matches(last, true, filter => !filter.IsViewportFilter()));
    }
}
