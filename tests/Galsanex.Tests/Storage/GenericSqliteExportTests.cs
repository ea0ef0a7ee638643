/*
 * Export tests for plain SQLite files. A small DataStorage survey has one Tree type with Species
 * text and Height number fields and three records. DataStorageExporter copies it into a
 * GenericSqliteDataStorage or a GeoPackageDataStorage, which is then closed and reopened so reads
 * come from the written file. The tests check the records and values read back, the tables as
 * another SQLite connection sees them, and the query path's filters and count. They also cover a
 * deleted record inserted again, an attachment field, and a source record whose subsection parent
 * is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.Storage.Data;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using Xunit;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.Storage;

public class GenericSqliteExportTests
{
    /// <summary>
    /// The records are Oak north 21, Birch 9 and Oak south 17. Two of them share the species Oak,
    /// which the value filter test counts on, and every height is above zero.
    /// </summary>
    private static async Task<DataStorage> CreateSurvey(TempProject temp)
    {
        var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var trees = new RecordType("Tree", 3, "#00FF00");
        var species = new Trait("Species", DataType.String);
        var height = new Trait("Height", DataType.Number);
        await storage.Insert(trees);
        await storage.Insert(species);
        await storage.Insert(height);
        var speciesField = new RecordTypeTrait(trees, species);
        var heightField = new RecordTypeTrait(trees, height);
        await storage.Insert(speciesField);
        await storage.Insert(heightField);
        foreach (var (name, value, metres) in new[] { ("Oak north", "Oak", 21L), ("Birch", "Birch", 9L), ("Oak south", "Oak", 17L) })
        {
            var data = new Dictionary<RecordTypeTrait, TraitDataBase>
            {
                [speciesField] = new StringTraitData(species, value, value),
                [heightField] = new NumberTraitData(height, null, metres),
            };
            await storage.Insert(new Record(name, trees, data));
        }

        return storage;
    }

    /// <summary>
    /// The source is disposed when this returns, while the target is handed back open for the
    /// caller to dispose. Passing a target replaces the plain default, which is how the geopackage
    /// test reuses this path.
    /// </summary>
    private static async Task<GenericSqliteDataStorage> ExportToSqlite(TempProject temp, string path, GenericSqliteDataStorage? target = null)
    {
        using var source = await CreateSurvey(temp);
        target ??= new GenericSqliteDataStorage(temp.Logger, null);
        await target.Create(temp.Info("export") with { Filepath = path }, temp.User);
        await new DataStorageExporter(source, target).ExportAll();
        await target.CloseAsync();
        // Reopened from the path so that the assertions read from a freshly opened file.
        await target.Open(temp.Info("export") with { Filepath = path }, temp.User);
        return target;
    }

    [Fact]
    public async Task A_project_exported_to_plain_sqlite_tables_reads_back_as_the_same_records()
    {
        using var temp = new TempProject();
        var path = Path.Combine(temp.Folder, "export.sqlite");
        string table;
        using (var exported = await ExportToSqlite(temp, path))
        {
            var tree = Assert.Single(await exported.GetForms());
            Assert.Equal("Tree", tree.Name);
            // The form's Id names its table in the file, and the raw query below addresses the
            // table by this value.
            table = tree.Id;
            var records = await exported.GetRecords(tree).ToListAsync();
            Assert.Equal(new[] { "Birch", "Oak north", "Oak south" }, records.Select(r => r.Name).OrderBy(n => n));
            var oak = records.Single(r => r.Name == "Oak north");
            var values = (await oak.FetchTraitData()).Values.ToList();
            Assert.Equal("Oak", values.OfType<StringTraitData>().Single().Value);
            Assert.Equal(21L, values.OfType<NumberTraitData>().Single().Value);
        }

        // The file is a plain table: another SQLite reader sees one row per record.
        var connection = new SQLite.SQLiteConnection(path);
        try
        {
            // Columns are named after the traits. All three rows have a species, and their heights
            // of 21, 9 and 17 are all above zero, so both conditions keep 3.
            Assert.Equal(3, connection.ExecuteScalar<int>($"SELECT COUNT(*) FROM [{table}] WHERE [Species] IS NOT NULL AND [Height] > 0"));
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// The timeout fails the test if the export never ends.
    /// </summary>
    [Fact(Timeout = 30000)]
    public async Task An_export_ends_when_a_record_has_a_subsection_parent_that_is_not_in_the_project()
    {
        using var temp = new TempProject();
        using var source = await CreateSurvey(temp);
        var tree = Assert.Single(await source.GetForms());
        // This fourth record names a subsection parent id that no record in the project has.
        await source.Insert(new Record("Orphan", tree, new Dictionary<RecordTypeTrait, TraitDataBase>()) with { SubsectionParentId = "missing_record" });
        using var target = new GenericSqliteDataStorage(temp.Logger, null);
        await target.Create(temp.Info("export") with { Filepath = Path.Combine(temp.Folder, "orphan.sqlite") }, temp.User);

        await new DataStorageExporter(source, target).ExportAll();

        // The target holds three records, one fewer than the source has once the orphan is added.
        Assert.Equal(3, await target.GetRecords(Assert.Single(await target.GetForms())).CountAsync());
    }

    [Fact]
    public async Task A_project_exported_to_a_geopackage_lists_its_tables_in_the_geopackage_contents()
    {
        using var temp = new TempProject();
        var path = Path.Combine(temp.Folder, "export.gpkg");
        string table;
        // The geopackage target goes through the same create, export, close and reopen path as a
        // plain file.
        using (var exported = await ExportToSqlite(temp, path, new GeoPackageDataStorage(temp.Logger, (IGeospatialDataConverter?)null)))
        {
            var tree = Assert.Single(await exported.GetForms());
            table = tree.Id;
            Assert.Equal(3, await exported.GetRecords(tree).CountAsync());
        }

        var connection = new SQLite.SQLiteConnection(path);
        try
        {
            // The exported form's table must be registered in gpkg_contents with the attributes
            // data type.
            Assert.Equal("attributes", connection.ExecuteScalar<string>("SELECT data_type FROM gpkg_contents WHERE table_name = ?", table));
            Assert.Equal(1196444487, connection.ExecuteScalar<int>("PRAGMA application_id"));
        }
        finally
        {
            connection.Close();
        }
    }

    [Fact]
    public async Task The_sql_query_path_filters_plain_tables_by_text_type_trait_value_and_limit_and_counts()
    {
        using var temp = new TempProject();
        using var storage = await ExportToSqlite(temp, Path.Combine(temp.Folder, "query.sqlite"));
        var tree = Assert.Single(await storage.GetForms());
        var species = (await storage.GetTraits(tree)).Single(t => t.Name == "Species");

        // Birch appears in only one record's name and species.
        var byText = await storage.SearchRecords(new RecordQuery { SearchString = "Birch" });
        Assert.Equal("Birch", Assert.Single(byText).Name);

        // This combines a type filter with a string trait filter. Species equal to Oak keeps the
        // two oak records and drops Birch.
        var byValue = await storage.SearchRecords(new RecordQuery
        {
            RecordTypeFilters = new[] { tree.Id },
            TraitFilters = new[] { new TraitFilter(species.Id, "Oak") { TraitDataType = DataType.String } },
        });
        Assert.Equal(new[] { "Oak north", "Oak south" }, byValue.Select(r => r.Name).OrderBy(n => n));

        Assert.Single(await storage.SearchRecords(new RecordQuery { Limit = 1 }));
        // An unknown type id yields nothing, with or without search text.
        Assert.Empty(await storage.SearchRecords(new RecordQuery { RecordTypeFilters = new[] { "no_such_type" }, SearchString = "Nothing" }));
        Assert.Empty(await storage.SearchRecords(new RecordQuery { RecordTypeFilters = new[] { "no_such_type" } }));

        // With CountOnly set, the total is written back into the query's QueryMetaData, and the
        // returned records are not looked at.
        var count = new RecordQuery { QueryMetaData = new QueryMetaData { CountOnly = true } };
        await storage.SearchRecords(count);
        Assert.Equal(3, count.QueryMetaData.Count);
    }

    [Fact]
    public async Task A_deleted_record_inserted_again_is_stored_with_its_values_under_its_new_id()
    {
        using var temp = new TempProject();
        using var storage = await ExportToSqlite(temp, Path.Combine(temp.Folder, "again.sqlite"));
        var tree = Assert.Single(await storage.GetForms());
        var oak = (await storage.GetRecords(tree).ToListAsync()).Single(r => r.Name == "Oak north");
        Assert.Equal("Oak", (await oak.FetchTraitData()).Values.OfType<StringTraitData>().Single().Value);
        // The record is deleted from the file, and the same object is then inserted again.
        await storage.Delete(oak);

        // The insert runs on the thread pool with a 20 second cap, so an Insert that does not
        // return fails the test instead of blocking it.
        await Task.Run(() => storage.Insert(oak)).WaitAsync(System.TimeSpan.FromSeconds(20));

        // The record is looked up by oak.Id as read after the insert, and its Species value must
        // still be Oak.
        var again = (await storage.GetRecords(tree).ToListAsync()).Single(r => r.Id == oak.Id);
        Assert.Equal("Oak", (await again.FetchTraitData()).Values.OfType<StringTraitData>().Single().Value);
    }

    [Fact]
    public async Task An_attachment_field_exported_to_plain_sqlite_reads_back_as_an_attachment_field()
    {
        using var temp = new TempProject();
        var path = Path.Combine(temp.Folder, "photos.sqlite");
        using (var source = await CreateSurvey(temp))
        {
            // A Photo field is added to the source's Tree type without any record data, then
            // exported.
            var photo = new Trait("Photo", DataType.Attachment);
            await source.Insert(photo);
            await source.Insert(new RecordTypeTrait(Assert.Single(await source.GetForms()), photo));
            using var target = new GenericSqliteDataStorage(temp.Logger, null);
            await target.Create(temp.Info("export") with { Filepath = path }, temp.User);
            await new DataStorageExporter(source, target).ExportAll();
            // The target is closed before a separate instance opens the same path, so the field
            // type is read from the file.
            await target.CloseAsync();
        }

        using var reopened = new GenericSqliteDataStorage(temp.Logger, null);
        await reopened.Open(temp.Info("export") with { Filepath = path }, temp.User);
        var traits = await reopened.GetTraits(Assert.Single(await reopened.GetForms()));
        Assert.Equal(DataType.Attachment, Assert.Single(traits, t => t.Name == "Photo").DataType);
    }
}
