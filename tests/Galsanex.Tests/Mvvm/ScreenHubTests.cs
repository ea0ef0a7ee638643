/*
 * Tests the routing of screen requests through the static ScreenChangerHub. While a
 * ViewNavigationHandler is alive, a show or hide request reaches the view host, paired with a view
 * model from the locator. A preview handler that sets Handled stops the request before ordinary
 * subscribers see it. A subscriber's exception goes to ScreenRequestFailed when that event has
 * listeners, and otherwise back to the caller. Every handler added to a static event is removed in
 * a finally block so later tests start clean.
 */
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging.Abstractions;
using Mvvm.Core;
using Xunit;

namespace Galsanex.Tests.Mvvm;

[Collection("Mvvm hubs")]
public class ScreenHubTests
{
    [Fact]
    public async Task ShowAndHide_ReachTheViewHost_WithAViewModelFromTheLocator()
    {
        var host = new RecordingViewHost();
        var message = new TestMessage();
        // The handler forwards hub requests only while it is alive. The using block bounds that,
        // and its disposal is checked at the end.
        using (new ViewNavigationHandler(host, new NewInstanceLocator(), NullLoggerFactory.Instance))
        {
            await message.Show();
            await message.Hide();
        }

        var shown = Assert.Single(host.Shown);
        Assert.Same(message, shown.Message);
        // The locator creates a fresh view model of the type that matches the message, here
        // TestViewModel.
        Assert.IsType<TestViewModel>(shown.ViewModel);
        Assert.Same(message, Assert.Single(host.Hidden).Message);

        // Once disposed, the handler no longer forwards requests.
        await new TestMessage().Show();
        // The count is still one after disposal, so the new message's Show reached no host.
        Assert.Single(host.Shown);
    }

    [Fact]
    public async Task HandledPreview_KeepsTheRequestFromTheSubscribers()
    {
        var reached = 0;
        // Setting Handled in the preview stage stops the request before ShowScreenRequested runs,
        // which leaves the counter at 0.
        EventHandler<PreviewScreenRequestEventArgs> preview = (_, e) => e.Handled = true;
        EventHandler<ScreenRequestEventArgs> show = (_, _) => reached++;
        ScreenChangerHub.PreviewShowScreenRequested += preview;
        ScreenChangerHub.ShowScreenRequested += show;
        try
        {
            await new TestMessage().Show();
        }
        finally
        {
            ScreenChangerHub.PreviewShowScreenRequested -= preview;
            ScreenChangerHub.ShowScreenRequested -= show;
        }

        Assert.Equal(0, reached);
    }

    [Fact]
    public async Task FailingShow_GoesToScreenRequestFailed_WhenListened_AndToTheCallerOtherwise()
    {
        ScreenRequestFailedEventArgs failure = null;
        EventHandler<ScreenRequestEventArgs> show = (_, _) => throw new InvalidOperationException("no view");
        EventHandler<ScreenRequestFailedEventArgs> failed = (_, e) => failure = e;
        ScreenChangerHub.ShowScreenRequested += show;
        try
        {
            // With no ScreenRequestFailed subscriber yet, the show handler's exception comes back
            // out of Show.
            await Assert.ThrowsAsync<InvalidOperationException>(() => new TestMessage().Show());

            ScreenChangerHub.ScreenRequestFailed += failed;
            var message = new TestMessage();
            // With a failure subscriber attached, Show completes normally. The request and its
            // captured exception go to the event instead.
            await message.Show();
            Assert.Same(message, failure.Request.Message);
            Assert.Equal("no view", failure.ExceptionDispatchInfo.SourceException.Message);
        }
        finally
        {
            ScreenChangerHub.ShowScreenRequested -= show;
            ScreenChangerHub.ScreenRequestFailed -= failed;
        }
    }
}
