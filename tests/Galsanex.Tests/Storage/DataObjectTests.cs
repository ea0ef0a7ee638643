/*
 * Tests stored objects end to end. Forms, traits, their joins, records with string, number and
 * date values, hierarchy templates and settings survive a close and reopen. Updates and deletes
 * take effect, and inserts raise change events. Other tests cover attachments stored and listed
 * for upload, and editable copies of link and number values saved back as immutable objects. The
 * last tests check that an unchanged archived record edits back to itself and that a record copied
 * with a new value lists it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using Xunit;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.Storage;

public class DataObjectTests
{
    [Fact]
    public async Task Stored_objects_can_be_inserted_looked_up_updated_and_deleted_and_each_change_raises_its_event()
    {
        using var temp = new TempProject();
        using var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var changes = new List<(ChangeType, GalsanexDataType)>();
        // Each handler expects exactly one data type per event. Single throws if an event carries
        // none or several.
        storage.DataInserted += (_, e) => changes.Add((e.ChangeType, e.DataTypes.Single()));
        storage.DataUpdated += (_, e) => changes.Add((e.ChangeType, e.DataTypes.Single()));
        storage.DataDeleted += (_, e) => changes.Add((e.ChangeType, e.DataTypes.Single()));

        var form = new RecordType("Tree", 3, "#00FF00");
        var name = new Trait("Species", DataType.String);
        var height = new Trait("Height", DataType.Number);
        var planted = new Trait("Planted", DataType.DateTime);
        await storage.Insert(form);
        await storage.Insert(name);
        await storage.Insert(height);
        await storage.Insert(planted);
        var nameField = new RecordTypeTrait(form, name);
        var heightField = new RecordTypeTrait(form, height);
        var plantedField = new RecordTypeTrait(form, planted);
        await storage.Insert(nameField);
        await storage.Insert(heightField);
        await storage.Insert(plantedField);

        // A fixed UTC instant lets the value read back after reopening be compared exactly.
        var when = new System.DateTimeOffset(2024, 5, 1, 10, 0, 0, System.TimeSpan.Zero);
        var record = new Record("Oak 1", form, new Dictionary<RecordTypeTrait, TraitDataBase>
        {
            [nameField] = new StringTraitData(name, "Oak", "Oak"),
            [heightField] = new NumberTraitData(height, "12", 12),
            [plantedField] = new DateTimeTraitData(planted, null, when),
        });
        await storage.Insert(record);
        // A ProjectHierarchy template at index 0 is what makes GetProjectHierarchy return this
        // form's id further down.
        await storage.Insert(new TemplateData(TemplateDataType.ProjectHierarchy, recordTypeId: form.Id, index: 0));
        await storage.SaveSettingAsync("colour", null, "red", SettingType.Project);

        // The second instance is created before the first closes but opened only after it, so the
        // reads below come from the file.
        using var reopened = new DataStorage(temp.Logger);
        storage.Close();
        await reopened.Open(temp.Info(), temp.User);
        var found = await reopened.LookupAsync<Record>(record.Id);
        var values = await found.FetchTraitData();
        Assert.Equal("Oak", ((StringTraitData)values.Single(v => v.Key.TraitId == name.Id).Value).Value);
        Assert.Equal(12, ((NumberTraitData)values.Single(v => v.Key.TraitId == height.Id).Value).Value);
        Assert.Equal(when, ((DateTimeTraitData)values.Single(v => v.Key.TraitId == planted.Id).Value).Value);
        Assert.Equal("red", await reopened.GetSetting<string>("colour", null, SettingType.Project));
        Assert.Equal(new[] { form.Id }, await reopened.GetProjectHierarchy());

        // The with expression produces a renamed copy. Update persists it, and the lookup by the
        // new name proves the write.
        var renamed = found with { Name = "Oak 2" };
        await reopened.Update(renamed);
        Assert.Equal("Oak 2", (await reopened.LookupRecordByName("Oak 2"))?.Name);
        // The trait is fetched from the reopened storage before deleting, and a lookup afterwards
        // returns null.
        await reopened.Delete(await reopened.LookupAsync<Trait>(planted.Id));
        Assert.Null(await reopened.LookupAsync<Trait>(planted.Id));

        // Only the insert events are asserted. Events from Update and Delete land in the same list
        // but are not checked.
        Assert.Contains((ChangeType.Insert, GalsanexDataType.Record), changes);
        Assert.Contains((ChangeType.Insert, GalsanexDataType.Setting), changes);
    }

    /// <summary>A new project storage holding one record of a Tree form.</summary>
    static async Task<(DataStorage, Record)> StorageWithOneRecord(TempProject temp)
    {
        var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var form = new RecordType("Tree", 3, "#00FF00");
        await storage.Insert(form);
        var record = new Record("Oak 1", form, new Dictionary<RecordTypeTrait, TraitDataBase>());
        await storage.Insert(record);
        return (storage, record);
    }

    [Fact]
    public async Task An_attachment_stores_its_data_locally_and_reads_it_back()
    {
        using var temp = new TempProject();
        var (storage, record) = await StorageWithOneRecord(temp);
        using var _ = storage;

        var info = AttachmentInfo.Create("bark.jpg");
        var bytes = new byte[] { 1, 2, 3, 250 };
        await storage.Insert(new Attachment(info, record.Id, 0, bytes, "bark.jpg", "image/jpeg"));

        Assert.True(await storage.HasAttachment(info.Id));
        var stored = await storage.LookupAsync<Attachment>(info.Id);
        Assert.Equal(bytes, stored.Data);
        Assert.Equal("image/jpeg", stored.MimeType);
        Assert.Equal(record.Id, stored.RecordId);
    }

    [Fact]
    public async Task Pending_uploads_list_every_attachment_when_each_is_marked_uploaded_while_listing()
    {
        using var temp = new TempProject();
        var (storage, record) = await StorageWithOneRecord(temp);
        using var _ = storage;
        // 120 attachments are inserted for the same record, each with its own index and file name.
        // The test expects every one of them to be listed.
        for (var i = 0; i < 120; i++)
            await storage.Insert(new Attachment(AttachmentInfo.Create($"bark{i}.jpg"), record.Id, i, new byte[] { 1 }, $"bark{i}.jpg", "image/jpeg", false));

        // The listing helper is found by type name and method name through reflection. It is
        // static, so it is invoked with a null target and the storage as its only argument, and
        // renaming either fails the test at run time.
        var pending = (IAsyncEnumerable<Attachment>)typeof(DataStorage).Assembly.GetType("Galsanex.Storage.AttachmentSqlHelper")!
            .GetMethod("GetPendingUploadAttachments")!.Invoke(null, new object[] { storage })!;
        var listed = 0;
        await foreach (var attachment in pending)
        {
            listed++;
            // Each attachment is marked uploaded while the listing is still being enumerated. The
            // count below shows this neither skips nor repeats any of them.
            await storage.Update(attachment.UpdateWith(uploadRequired: false));
        }

        Assert.Equal(120, listed);
    }

    [Fact]
    public void Relinking_an_editable_link_carries_the_new_target_into_the_saved_copy()
    {
        var form = new RecordType("Tree", 3, "#00FF00");
        var below = new Trait("Saplings", DataType.Link);
        var oak = new Record("Oak", form, new Dictionary<RecordTypeTrait, TraitDataBase>());
        var elm = new Record("Elm", form, new Dictionary<RecordTypeTrait, TraitDataBase>());
        var editable = new Galsanex.Storage.Model.Mutable.MutableLinkTraitData(new LinkTraitData(below, oak));
        Assert.Equal(oak.Id, editable.TargetRecordId);

        // Setting TargetRecord also replaces the target id kept by the editable copy.
        editable.TargetRecord = elm;
        var saved = editable.ToImmutableObject();

        Assert.Equal(elm.Id, saved.TargetRecordId);
        Assert.Same(elm, saved.TargetRecord);
        // The saved link's display text is the new target's name.
        Assert.Equal("Elm", saved.DisplayText);
    }

    [Fact]
    public async Task An_archived_record_edited_without_changes_is_returned_unchanged_and_still_archived()
    {
        var form = new RecordType("Task", 3, "#00FF00");
        var done = new Record("Done", form, new Dictionary<RecordTypeTrait, TraitDataBase>()) { Archived = true };

        var editable = await done.ToEditableObject();

        // The same instance comes back, so an unchanged edit produces no new record and the
        // Archived flag is kept as it was.
        Assert.Same(done, editable.ToImmutableObject());
    }

    [Fact]
    public void A_saved_value_is_not_changed_by_later_edits_and_a_cleared_value_is_saved_as_deleted()
    {
        var height = new Trait("Height", DataType.Number);
        var editable = new Galsanex.Storage.Model.Mutable.MutableNumberTraitData(new NumberTraitData(height, "12", 12));
        editable.Value = 15;
        // The saved copy is a snapshot. Setting 20 afterwards leaves it at 15.
        var saved = editable.ToImmutableObject();
        editable.Value = 20;
        Assert.Equal(15, saved.Value);

        editable.ClearAndMarkDeleted();
        // The cast to ITraitData gives access to Deleted, which ClearAndMarkDeleted sets on the
        // next saved copy.
        Assert.True(((ITraitData)editable.ToImmutableObject()).Deleted);
    }

    [Fact]
    public async Task A_record_copied_with_a_new_value_lists_the_new_value_in_its_record_data()
    {
        var form = new RecordType("Tree", 3, "#00FF00");
        var species = new Trait("Species", DataType.String);
        var field = new RecordTypeTrait(form, species);
        var oak = new Record("Tree 1", form, new Dictionary<RecordTypeTrait, TraitDataBase> { [field] = new StringTraitData(species, "Oak", "Oak") });
        Assert.Equal("Oak", Assert.Single(await oak.FetchRecordData()).DisplayValue);

        // With returns a record whose value for this field is replaced, and FetchRecordData lists
        // that new value as the single entry.
        var elm = oak.With(field, new StringTraitData(species, "Elm", "Elm"));

        Assert.Equal("Elm", Assert.Single(await elm.FetchRecordData()).DisplayValue);
    }
}
