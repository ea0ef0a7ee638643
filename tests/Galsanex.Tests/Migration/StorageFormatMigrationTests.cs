/*
 * Builds small SQLite databases in the old storage layout by hand and runs StorageFormatMigration
 * over them. The tests check the phases it reports, the file it writes, and the records and values
 * read back from the storage it returns. Each test works in its own TempProject folder, writes the
 * old database with WriteOldDatabase, and then patches it with raw SQL to add the one case it
 * covers: a form without an icon, link values without targets, base64 field metadata, or null list
 * options. Refused sources are checked by exception type: IOException for a missing file,
 * FormatException when no form tables exist, and OperationCanceledException for a cancelled token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Storage.Migration;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Tests.Storage;
using SQLite;
using Xunit;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.Migration;

public class StorageFormatMigrationTests
{
    /// <summary>
    /// Each name becomes a table with the same columns in WriteOldDatabase, so a new typed table
    /// needs only its name added here.
    /// </summary>
    private static readonly string[] TraitDataTables =
    {
        "StringTraitData", "BlobTraitData", "BoolTraitData", "DecimalTraitData", "DateTimeTraitData",
        "FormDataTraitData", "GeoSpatialTraitData", "NumberTraitData"
    };

    /// <summary>
    /// Writes a small database in the old format: one user, one form with a text and a decimal
    /// field, a setting and two records, the first with a value in each field.
    /// </summary>
    private static void WriteOldDatabase(string path, bool withForms = true)
    {
        using var db = new SQLiteConnection(path);
        // These are the columns shared by every table except User, which is created without them.
        const string baseColumns = "id TEXT PRIMARY KEY, UserId TEXT, LocalCreated REAL, LocalUpdated REAL, ReservedName TEXT";
        db.Execute("CREATE TABLE User (id TEXT PRIMARY KEY, UserId TEXT, Username TEXT)");
        db.Execute("INSERT INTO User (id, Username) VALUES ('u1', 'ann')");
        // Without forms the file holds only the User table, which the refusal test uses to make
        // the migration throw FormatException.
        if (!withForms)
        {
            return;
        }
        db.Execute($"CREATE TABLE Form ({baseColumns}, Name TEXT, Description TEXT, ParentId TEXT, Icon INTEGER, Color TEXT, Layout INTEGER, IsTask INTEGER, IsSubsection INTEGER, MetaData TEXT)");
        db.Execute($"CREATE TABLE Trait ({baseColumns}, Abbreviation TEXT, DataType TEXT, Description TEXT, MetaData TEXT, Name TEXT, ValueType INTEGER)");
        db.Execute($"CREATE TABLE FormTrait ({baseColumns}, FormId TEXT, TraitId TEXT, Hidden INTEGER, IsSummaryItem INTEGER, MetaData TEXT, Required INTEGER, SortOrder INTEGER)");
        db.Execute($"CREATE TABLE TenantSetting ({baseColumns}, PrimaryKey TEXT, SecondaryKey TEXT, StringValue TEXT, TenantId TEXT)");
        db.Execute($"CREATE TABLE FormData ({baseColumns}, FormId TEXT, MetaData TEXT, Name TEXT, Latitude REAL, Longitude REAL, IsComplete INTEGER, CompletionDate REAL, SortDate REAL)");
        foreach (var table in TraitDataTables)
        {
            // Value is declared without a type, so SQLite keeps whatever is inserted as it is:
            // text in StringTraitData and a real in DecimalTraitData.
            db.Execute($"CREATE TABLE {table} ({baseColumns}, TraitId TEXT, FormDataId TEXT, LinkedDataId TEXT, IsFirst INTEGER, IsSkipped INTEGER, DisplayValue TEXT, Value, ValueId TEXT, RawData TEXT)");
        }

        db.Execute("INSERT INTO Form (id, Name, Icon, Color, LocalCreated, LocalUpdated) VALUES ('f1', 'Tree', 3, '#00ff00', 1700000000, 1700000000)");
        db.Execute("INSERT INTO Trait (id, Name, DataType) VALUES ('t1', 'Species', 'String'), ('t2', 'Height', 'Decimal')");
        db.Execute("INSERT INTO FormTrait (id, FormId, TraitId, SortOrder) VALUES ('ft1', 'f1', 't1', 0), ('ft2', 'f1', 't2', 1)");
        db.Execute("INSERT INTO TenantSetting (id, PrimaryKey, StringValue) VALUES ('s1', 'minDistance', '5')");
        // r2 gets no values below, so the first test checks it only by name.
        db.Execute("INSERT INTO FormData (id, FormId, Name, SortDate, UserId) VALUES ('r1', 'f1', 'Oak 1', 1700000100, 'u1'), ('r2', 'f1', 'Oak 2', 1700000200, 'u1')");
        db.Execute("INSERT INTO StringTraitData (id, TraitId, FormDataId, DisplayValue, Value) VALUES ('v1', 't1', 'r1', 'Oak', 'Oak')");
        db.Execute("INSERT INTO DecimalTraitData (id, TraitId, FormDataId, DisplayValue, Value) VALUES ('v2', 't2', 'r1', '12.5', 12.5)");
    }

    [Fact]
    public async Task An_old_database_is_migrated_phase_by_phase_into_a_new_storage_with_its_records_and_values()
    {
        using var temp = new TempProject();
        var source = Path.Combine(temp.Folder, "site.db");
        WriteOldDatabase(source);
        var migration = new StorageFormatMigration(temp.Logger);
        var phases = new List<MigrationPhase>();
        var progress = new List<(MigrationPhase, int)>();
        // The progress handler is attached once, to the first event's args, but it reads
        // args.Phase only when progress fires. The MigratingRecords check below therefore holds
        // only if later phases are raised on that same args object with its Phase updated.
        migration.MigrationPhaseChanged += (_, args) =>
        {
            if (phases.Count == 0)
            {
                args.ProgressChanged += (_, e) => progress.Add((args.Phase, e.ProgressPercent));
            }
            phases.Add(args.Phase);
        };

        using var storage = await migration.Migrate(source, temp.User, CancellationToken.None);

        Assert.Equal(new[]
        {
            MigrationPhase.Initiating, MigrationPhase.MigratingUsers, MigrationPhase.MigratingForms,
            MigrationPhase.MigratingTraits, MigrationPhase.MigratingFormTraits, MigrationPhase.MigratingSettings,
            MigrationPhase.MigratingRecords, MigrationPhase.MigratingLinks
        }, phases);
        // With the two records written above, 50 is the percentage expected partway through the
        // record phase, after one of the two.
        Assert.Contains((MigrationPhase.MigratingRecords, 50), progress);
        // With no target given, the new storage is written beside the source and named after it
        // with " - new" added.
        Assert.True(File.Exists(Path.Combine(temp.Folder, "site - new.db")));

        // Old ids carry over, so records are looked up by the ids written in the old FormData
        // table.
        var record = await storage.LookupAsync<Record>("r1");
        Assert.Equal("Oak 1", record.Name);
        Assert.Equal("Tree", record.RecordType.Name);
        var values = await record.FetchTraitData();
        // Values are keyed by the record type's field, whose TraitId is the old trait id, and each
        // value keeps its typed class: the text as StringTraitData and the decimal as
        // DecimalTraitData.
        Assert.Equal("Oak", ((StringTraitData)values.Single(v => v.Key.TraitId == "t1").Value).Value);
        Assert.Equal(12.5, ((DecimalTraitData)values.Single(v => v.Key.TraitId == "t2").Value).Value);
        Assert.Equal("Oak 2", (await storage.LookupAsync<Record>("r2")).Name);
    }

    [Fact]
    public async Task A_source_that_is_missing_or_has_no_form_table_or_is_cancelled_is_refused()
    {
        using var temp = new TempProject();
        var migration = new StorageFormatMigration(temp.Logger);
        // The source file does not exist, so the migration throws IOException.
        await Assert.ThrowsAsync<IOException>(() => migration.Migrate(Path.Combine(temp.Folder, "none.db"), temp.User, CancellationToken.None));

        var noForms = Path.Combine(temp.Folder, "users.db");
        WriteOldDatabase(noForms, withForms: false);
        // This call and the last one name their own target file as a fourth argument instead of
        // using the default name beside the source.
        await Assert.ThrowsAsync<FormatException>(() => migration.Migrate(noForms, temp.User, CancellationToken.None, Path.Combine(temp.Folder, "a.db")));

        var source = Path.Combine(temp.Folder, "site.db");
        WriteOldDatabase(source);
        using var cancel = new CancellationTokenSource();
        // The handler is subscribed only now, so the two refused calls above raised no
        // cancellation. Here the token is cancelled from inside the phase event, and the migration
        // has to notice it before it finishes.
        migration.MigrationPhaseChanged += (_, args) =>
        {
            if (args.Phase == MigrationPhase.MigratingForms)
            {
                cancel.Cancel();
            }
        };
        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException, so either way of reporting the cancel passes.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => migration.Migrate(source, temp.User, cancel.Token, Path.Combine(temp.Folder, "b.db")));
    }

    [Fact]
    public async Task A_form_without_an_icon_is_migrated()
    {
        using var temp = new TempProject();
        var source = Path.Combine(temp.Folder, "site.db");
        WriteOldDatabase(source);
        using (var db = new SQLiteConnection(source))
        {
            // Icon is left out, so it is NULL in this form row, yet record r3 under it must still
            // migrate with its form's name and color.
            db.Execute("INSERT INTO Form (id, Name, Color, LocalCreated, LocalUpdated) VALUES ('f2', 'Rock', '#0000ff', 1700000000, 1700000000)");
            db.Execute("INSERT INTO FormData (id, FormId, Name, SortDate, UserId) VALUES ('r3', 'f2', 'Rock 1', 1700000300, 'u1')");
        }

        using var storage = await new StorageFormatMigration(temp.Logger).Migrate(source, temp.User, CancellationToken.None);

        var record = await storage.LookupAsync<Record>("r3");
        Assert.Equal("Rock", record.RecordType.Name);
        Assert.Equal("#0000ff", record.Color);
    }

    [Fact]
    public async Task A_subsection_field_whose_old_links_have_no_target_is_migrated()
    {
        using var temp = new TempProject();
        var source = Path.Combine(temp.Folder, "site.db");
        WriteOldDatabase(source);
        using (var db = new SQLiteConnection(source))
        {
            // A link field is added to form f1. Its two FormDataTraitData rows for r1 set no
            // LinkedDataId, so neither row points at another record.
            db.Execute("INSERT INTO Trait (id, Name, DataType, ValueType) VALUES ('t3', 'Parts', 'Link', 2)");
            db.Execute("INSERT INTO FormTrait (id, FormId, TraitId, SortOrder) VALUES ('ft3', 'f1', 't3', 2)");
            db.Execute("INSERT INTO FormDataTraitData (id, TraitId, FormDataId, LocalUpdated) VALUES ('l1', 't3', 'r1', 1700000100), ('l2', 't3', 'r1', 1700000200)");
        }

        using var storage = await new StorageFormatMigration(temp.Logger).Migrate(source, temp.User, CancellationToken.None);

        // Only the record's survival is checked: the migration has to complete and keep r1 despite
        // the links that have no target.
        Assert.Equal("Oak 1", (await storage.LookupAsync<Record>("r1")).Name);
    }

    [Fact]
    public async Task A_base64_field_name_with_non_ascii_letters_is_migrated_intact()
    {
        using var temp = new TempProject();
        var source = Path.Combine(temp.Folder, "site.db");
        WriteOldDatabase(source);
        // The two letters take two bytes each in UTF-8, so the assertion fails if the decoded
        // bytes are read as single-byte characters.
        var encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"name\":\"Baumart \u00e4\u00df\"}"));
        using (var db = new SQLiteConnection(source))
        {
            // The field's metadata is a JSON object whose serialized member holds the base64 text.
            // It is bound as a parameter so its quotes need no escaping in SQL.
            db.Execute("UPDATE FormTrait SET MetaData = ? WHERE id = 'ft1'", "{\"serialized\":\"" + encoded + "\"}");
        }

        using var storage = await new StorageFormatMigration(temp.Logger).Migrate(source, temp.User, CancellationToken.None);

        var values = await (await storage.LookupAsync<Record>("r1")).FetchTraitData();
        // The name from the encoded JSON has to arrive as the field's NameOverride.
        Assert.Equal("Baumart \u00e4\u00df", values.Single(v => v.Key.TraitId == "t1").Key.MetaData.NameOverride);
    }

    [Fact]
    public async Task A_field_whose_list_options_are_null_is_migrated()
    {
        using var temp = new TempProject();
        var source = Path.Combine(temp.Folder, "site.db");
        WriteOldDatabase(source);
        using (var db = new SQLiteConnection(source))
        {
            // The list-opt key is present with a null value rather than absent, and the test
            // checks only that t1's value still migrates.
            db.Execute("UPDATE Trait SET MetaData = '{\"list-opt\":null}' WHERE id = 't1'");
        }

        using var storage = await new StorageFormatMigration(temp.Logger).Migrate(source, temp.User, CancellationToken.None);

        var values = await (await storage.LookupAsync<Record>("r1")).FetchTraitData();
        Assert.Equal("Oak", ((StringTraitData)values.Single(v => v.Key.TraitId == "t1").Value).Value);
    }
}
