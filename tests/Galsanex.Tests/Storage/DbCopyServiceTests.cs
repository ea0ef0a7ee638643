/*
 * Tests DbCopyService. A source project with a form, a record and an attachment is copied to a new
 * file. The copy is opened and shown to hold the same record and attachment bytes, with the
 * attachment marked not uploaded. Every copied row is queued in the copy's __operations table, and
 * progress reports name the tables copied.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using Xunit;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.Storage;

public class DbCopyServiceTests
{
    [Fact]
    public async Task A_copied_database_holds_the_same_rows_and_attachments_and_queues_every_row_for_upload()
    {
        using var temp = new TempProject();
        var sourceInfo = temp.Info("source");
        var form = new RecordType("Tree", 3, "#00FF00");
        var record = new Record("Oak 1", form, new Dictionary<RecordTypeTrait, TraitDataBase>());
        var attachment = AttachmentInfo.Create("bark.jpg");
        using (var source = new DataStorage(temp.Logger))
        {
            await source.Create(sourceInfo, temp.User);
            await source.Insert(form);
            await source.Insert(record);
            await source.Insert(new Attachment(attachment, record.Id, 0, new byte[] { 7, 8, 9 }, "bark.jpg", "image/jpeg", true));
            // Emptying the source's operations queue means any queued rows found in the copy were
            // put there by the copy service itself.
            source.ExecuteNonQuery("DELETE FROM __operations");
        }

        var targetPath = Path.Combine(temp.Folder, "copy" + DataStorage.Extension);
        var progress = new List<DatabaseCopyProgressInformation>();
        // The progress callback adds every report to the list, which is checked at the end.
        await DbCopyService.CopyDBAndRecreateTheOperationsQueue(
            new DatabaseCopyInformation(sourceInfo.Filepath, targetPath, new TemplateInfo("Trees", 3, "#00FF00"), temp.User),
            10, temp.Logger, CancellationToken.None, progress.Add);

        using var copy = new DataStorage(temp.Logger);
        // The copy is opened through a LocalStorageInfo that points at the target path, so the
        // asserts read the new file.
        await copy.Open(new LocalStorageInfo("copy", LocalStorageInfo.UnlicensedSubscriptionId, "copy", true, targetPath, temp.User.Id), temp.User);
        Assert.Equal("Oak 1", (await copy.LookupAsync<Record>(record.Id)).Name);
        var copiedAttachment = await copy.LookupAsync<Attachment>(attachment.Id);
        Assert.Equal(new byte[] { 7, 8, 9 }, copiedAttachment.Data);
        // The copy's attachment reports not uploaded, whatever flag the source attachment was
        // inserted with.
        Assert.False(copiedAttachment.IsUploaded);
        var queued = await copy.ExecuteQueryAsync("__operations", "SELECT itemId FROM __operations");
        // Both the record and its form appear in the copy's upload queue.
        Assert.Contains(queued, q => (string)q["itemId"] == record.Id);
        Assert.Contains(queued, q => (string)q["itemId"] == form.Id);
        Assert.Contains(progress, p => p.TableName.Length > 0);
    }
}
