/*
 * Two storage tests: one writes a linked pair of records through BatchUpsert, then opens the
 * project in a fresh DataStorage to read the link and field values back; the other cancels a sync
 * before it starts and checks, through reflection, that the semaphore syncs share is left free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Backend.Contracts;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Xunit;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.Storage;

public class BatchUpsertTests
{
    [Fact]
    public async Task A_batch_upsert_writes_its_records_and_their_links_which_child_records_and_trait_data_queries_then_find()
    {
        using var temp = new TempProject();
        using var storage = new DataStorage(temp.Logger);
        await storage.Create(temp.Info(), temp.User);
        var form = new RecordType("Tree", 3, "#00FF00");
        var name = new Trait("Species", DataType.String);
        var below = new Trait("Saplings", DataType.Link);
        await storage.Insert(form);
        await storage.Insert(name);
        await storage.Insert(below);
        var nameField = new RecordTypeTrait(form, name);
        var belowField = new RecordTypeTrait(form, below);
        await storage.Insert(nameField);
        await storage.Insert(belowField);

        var sapling = new Record("Sapling", form, new Dictionary<RecordTypeTrait, TraitDataBase>
        {
            [nameField] = new StringTraitData(name, "Oak", "Oak"),
        });
        var tree = new Record("Tree", form, new Dictionary<RecordTypeTrait, TraitDataBase>
        {
            [nameField] = new StringTraitData(name, "Elm", "Elm"),
            [belowField] = new LinkTraitData(below, sapling),
        });
        // Both records go in one call, and the tree's Saplings link refers to the sapling written
        // in that same batch.
        await storage.BatchUpsert(new[] { sapling, tree }, false);

        // A second instance is opened on the project after the first is closed, so the checks read
        // what the batch left in the project, not the first instance's objects.
        using var reopened = new DataStorage(temp.Logger);
        storage.Close();
        await reopened.Open(temp.Info(), temp.User);
        var children = await reopened.GetChildRecords(await reopened.LookupAsync<Record>(tree.Id));
        // The link makes the sapling the tree's one child.
        Assert.Equal(new[] { sapling.Id }, children.Select(c => c.Id));
        var species = await reopened.GetTraitDatas(nameField);
        Assert.Equal(new[] { "Elm", "Oak" }, species.Select(t => ((StringTraitData)t).Value).OrderBy(v => v));
    }

    [Fact]
    public async Task A_sync_cancelled_before_it_holds_the_lock_leaves_the_one_lock_that_syncs_and_batch_upserts_share()
    {
        using var temp = new TempProject();
        using var storage = new SynchronizableDataStorage(temp.Logger);
        // IsLocal set to false and a service address given make this a remote project for the
        // sync.
        await storage.Create(temp.Info() with { IsLocal = false, ServiceUri = new Uri("http://localhost/") }, temp.User, null, new NoToken());
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => storage.SynchronizeAsync(cancelled.Token));

        // _syncLock is private. A CurrentCount of 1 means the cancelled sync did not leave it
        // taken, so a later sync or batch upsert can still enter.
        var syncLock = (SemaphoreSlim)typeof(SynchronizableDataStorage).GetField("_syncLock", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(storage)!;
        Assert.Equal(1, syncLock.CurrentCount);
    }

    private sealed class NoToken : IGalsanexAuthorizationTokenProvider
    {
        public Task<string> GetLicensedToken() => Task.FromResult("");
    }
}
