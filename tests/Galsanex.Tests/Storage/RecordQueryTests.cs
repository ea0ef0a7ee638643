using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Xunit;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.Storage;

public class RecordQueryTests
{
    [Fact]
    public async Task Record_queries_filter_by_text_type_user_trait_value_and_date_and_sort_and_limit()
    {
        using var temp = new TempProject();
        using var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var trees = new RecordType("Tree", 3, "#00FF00");
        var rocks = new RecordType("Rock", 4, "#888888");
        var species = new Trait("Species", DataType.String);
        await storage.Insert(trees);
        await storage.Insert(rocks);
        await storage.Insert(species);
        var speciesField = new RecordTypeTrait(trees, species);
        await storage.Insert(speciesField);

        var day = new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.Zero);
        async Task<Record> Add(string name, RecordType type, string value, int dayOffset)
        {
            var data = new Dictionary<RecordTypeTrait, TraitDataBase>();
            if (value != null) data[speciesField] = new StringTraitData(species, value, value);
            var record = new Record(name, type, data, day.AddDays(dayOffset));
            await storage.Insert(record);
            return record;
        }

        await Add("Oak north", trees, "Oak", 0);
        await Add("Oak south", trees, "Oak", 2);
        await Add("Birch", trees, "Birch", 1);
        await Add("Granite", rocks, null, 1);

        var byType = await new RecordQuery { RecordTypeFilters = new[] { trees.Id }, SortOption = SortOption.Name }.ExecuteAsync(storage);
        Assert.Equal(new[] { "Birch", "Oak north", "Oak south" }, byType.Select(r => r.Name));

        var byText = await new RecordQuery { SearchString = "south" }.ExecuteAsync(storage);
        Assert.Equal("Oak south", Assert.Single(byText).Name);

        var byValue = await new RecordQuery { TraitFilters = new[] { new TraitFilter(species.Id, "Birch") { TraitDataType = DataType.String } } }.ExecuteAsync(storage);
        Assert.Equal("Birch", Assert.Single(byValue).Name);

        var byDate = await new RecordQuery { StartDate = day.AddDays(1), EndDate = day.AddDays(1), SortOption = SortOption.Name }.ExecuteAsync(storage);
        Assert.Equal(new[] { "Birch", "Granite" }, byDate.Select(r => r.Name));

        var newestFirst = await new RecordQuery { SortOption = SortOption.RecordDate, Descending = true, Limit = 2 }.ExecuteAsync(storage);
        Assert.Equal("Oak south", newestFirst.First().Name);
        Assert.Equal(2, newestFirst.Count);

        Assert.Equal(4, (await new RecordQuery { UserFilters = new[] { temp.User.Id } }.ExecuteAsync(storage)).Count);
        Assert.Empty(await new RecordQuery { UserFilters = new[] { "someone-else" } }.ExecuteAsync(storage));
    }

    [Fact]
    public async Task A_trait_filter_search_past_its_limit_reads_each_page_once_and_a_task_search_of_a_plain_form_finds_nothing()
    {
        using var temp = new TempProject();
        using var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var trees = new RecordType("Tree", 3, "#00FF00");
        var species = new Trait("Species", DataType.String);
        await storage.Insert(trees);
        await storage.Insert(species);
        var speciesField = new RecordTypeTrait(trees, species);
        await storage.Insert(speciesField);
        foreach (var (name, value) in new[] { ("A Oak", "Oak"), ("B Birch", "Birch"), ("C Oak", "Oak"), ("D Elm", "Elm") })
        {
            await storage.Insert(new Record(name, trees, new Dictionary<RecordTypeTrait, TraitDataBase> { [speciesField] = new StringTraitData(species, value, value) }));
        }

        var oaks = await new RecordQuery { TraitFilters = new[] { new TraitFilter(species.Id, "Oak") { TraitDataType = DataType.String } }, Limit = 2, SortOption = SortOption.Name }.ExecuteAsync(storage);
        Assert.Equal(new[] { "A Oak", "C Oak" }, oaks.Select(r => r.Name));

        Assert.Empty(await new RecordQuery { RecordTypeFilters = new[] { trees.Id }, IsTask = true }.ExecuteAsync(storage));
    }

    [Fact]
    public async Task A_bounding_box_query_reports_the_extent_of_the_matching_geometries()
    {
        using var temp = new TempProject();
        using var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var sites = new RecordType("Site", 3, "#00FF00");
        var location = new Trait("Location", DataType.GeoSpatial);
        await storage.Insert(sites);
        await storage.Insert(location);
        var field = new RecordTypeTrait(sites, location);
        await storage.Insert(field);
        foreach (var (x, y) in new[] { (10.0, 50.0), (12.0, 53.0) })
        {
            var point = new GeospatialValue("{\"type\":\"Point\",\"coordinates\":[" + x + "," + y + "]}", null, x, y, x, y);
            await storage.Insert(new Record("Site " + x, sites, new Dictionary<RecordTypeTrait, TraitDataBase> { [field] = new GeoSpatialTraitData(location, point) }));
        }

        var meta = new QueryMetaData { BoundingBoxQueryOptions = BoundingBoxQueryOptions.BoundingBoxOnly };
        var result = await new RecordQuery { QueryMetaData = meta }.ExecuteAsync(storage);

        Assert.Empty(result);
        Assert.Equal(new GeoBounds(10, 50, 12, 53), meta.BoundingBox);
    }
}
