/*
 * Sends BulkOperationCompletedMessage through a WeakReferenceMessenger whose only receiver
 * refreshes through HandleAsync. Awaiting the sent message must complete only after that refresh
 * has finished.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Galsanex.ViewModel.Messaging;
using Xunit;

namespace Galsanex.Tests.ViewModels;

public class BulkOperationCompletedMessageTests
{
    [Fact]
    public async Task AwaitingTheSentMessage_WaitsForEveryReceiversRefresh()
    {
        var messenger = new WeakReferenceMessenger();
        var recipient = new object();
        // The refresh awaits this gate, so it stays unfinished until the test releases it.
        var refreshGate = new TaskCompletionSource();
        bool refreshed = false;
        messenger.Register<BulkOperationCompletedMessage>(recipient, async (_, message) =>
            await message.HandleAsync(async () =>
            {
                await refreshGate.Task;
                refreshed = true;
            }));

        // Awaiting the message returned by Send is what must wait for the refresh. It runs on the
        // thread pool so the test can inspect the task while it waits.
        Task sent = Task.Run(async () => await messenger.Send(new BulkOperationCompletedMessage()));
        await Task.Delay(50);
        // After 50 ms the gate is still closed, so the send must not have completed.
        Assert.False(sent.IsCompleted);

        refreshGate.SetResult();
        await sent.WaitAsync(System.TimeSpan.FromSeconds(5));
        Assert.True(refreshed);
    }
}
