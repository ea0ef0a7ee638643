using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync;
using DorneBex.DataSync.CloudSync;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Xunit;

namespace Galsanex.Tests.Storage;

public class TransactionTests
{
    [Theory]
    [InlineData(TransactionCompletionBehavior.Commit, true)]
    [InlineData(TransactionCompletionBehavior.Cancel, false)]
    public async Task A_transaction_keeps_its_inserts_only_when_the_work_commits(TransactionCompletionBehavior behavior, bool kept)
    {
        using var temp = new TempProject();
        var form = new RecordType("Tree", 3, "#00FF00");
        using (var storage = new DataStorage(temp.Logger))
        {
            await storage.Create(temp.Info(), temp.User);
            await storage.DoInTransaction(async _ =>
            {
                await storage.Insert(form);
                Assert.Equal(1, storage.PendingTransactions);
                Assert.True(storage.IsBulkOperationStarted);
                return behavior;
            });
            Assert.Equal(0, storage.PendingTransactions);
            storage.Close();
        }

        using var reopened = new DataStorage(temp.Logger);
        await reopened.Open(temp.Info(), temp.User);
        var forms = await reopened.FetchAll<RecordType>().ToListAsync();
        Assert.Equal(kept, forms.Any(f => f.Id == form.Id));
    }

    [Fact]
    public async Task Each_continuation_of_nested_transactions_in_a_bulk_operation_runs_once()
    {
        using var temp = new TempProject();
        var connection = new GenericSqliteConnection(temp.Info() with { Filepath = System.IO.Path.Combine(temp.Folder, "t.sqlite") }, temp.Logger, null!);
        var runs = new List<string>();
        await connection.StartBulkOperation();
        await connection.StartOrContinueTransaction(t => { t.ContinueWith(_ => { runs.Add("first"); return Task.CompletedTask; }); return Task.CompletedTask; });
        await connection.StartOrContinueTransaction(t => { t.ContinueWith(_ => { runs.Add("second"); return Task.CompletedTask; }); return Task.CompletedTask; });
        await connection.CompleteBulkOperation();
        await connection.CloseAsync();
        Assert.Equal(new[] { "first", "second" }, runs);
    }

    [Theory]
    [InlineData("/A/B/C/", "/A/B/", "/A/X/", true, "/A/X/C/")]
    [InlineData("/A/B/C/", "/A/B/", "/D/", false, "/D/B/C/")]
    [InlineData("/E/", "/A/B/", "/D/", false, "/E/")]
    public void A_renamed_or_moved_folder_takes_the_projects_below_it_along(string project, string oldPath, string updatedPath, bool isRename, string expected)
    {
        Assert.Equal(expected, project.GetUpdatedProjectPath(oldPath, updatedPath, isRename));
    }
}
