/*
 * Tests the awaitable notification helpers by answering the static hub's requests with a
 * subscribed handler that either executes an action or dismisses, and then checks the boolean each
 * await yields. Handlers are removed in finally so that a failing assertion leaves nothing
 * attached to the hub, and the collection keeps these tests from overlapping.
 */
using Mvvm.Core.Notification;
using Xunit;

namespace Galsanex.Tests.Mvvm;

[Collection("Mvvm hubs")]
public class NotificationTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Confirmation_IsTrueOnlyWhenTheToastActionIsTaken(bool takeAction)
    {
        EventHandler<NotificationEventArgs<ToastNotification>> onToast = (_, e) =>
        {
            // Executing the toast's action confirms; dismissing without it must yield false.
            if (takeAction) e.Notification.Action.Command.Execute(null);
            else e.Notification.Dismiss();
        };
        NotificationHub.ToastNotificationRequest += onToast;
        try
        {
            Assert.Equal(takeAction, await ToastNotification.ShowConfirmation("Go on?"));
        }
        finally
        {
            NotificationHub.ToastNotificationRequest -= onToast;
        }
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, false)]
    public async Task Acknowledge_FollowsTheButtonPressed(int button, bool expected)
    {
        EventHandler<NotificationEventArgs<UserNotification>> onUser = (_, e) =>
            e.Notification.Actions[button].Command.Execute(null);
        NotificationHub.UserNotificationRequest += onUser;
        try
        {
            Assert.Equal(expected, await UserNotification.ShowAcknowledge("Upload slowly?", "Upload"));
        }
        finally
        {
            NotificationHub.UserNotificationRequest -= onUser;
        }
    }

    [Fact]
    public async Task BlockingNotification_DismissedWithoutAnAction_CompletesItsAwaiter()
    {
        // Dismissed as the prompt's close does, not through the hub, which a hosted app in this
        // process also answers (with the prompt's only action).
        var notification = new BlockingUserNotification("Delete the plot?", "Delete", NotificationSeverity.Warning);
        // The notification is awaited on a pool thread so that Dismiss can run here while the
        // await is pending.
        var answer = Task.Run(async () => await notification);
        notification.Dismiss();
        // The five-second delay bounds the wait, so a dismissal that never completes the awaiter
        // fails the test instead of hanging it.
        Assert.Same(answer, await Task.WhenAny(answer, Task.Delay(TimeSpan.FromSeconds(5))));
        Assert.False(await answer);
    }

    [Fact]
    public async Task CheckBoxNotification_WithoutActions_IsDismissedByItsOkButton()
    {
        var notification = new UserNotification("Update the app", "Update", checkBoxMessage: "Don't show again");

        // With no actions passed, Actions[0] is the OK button the notification supplies. Its
        // command is cast to IAsyncCommand so the test can await it, and the cast throws if it is
        // another command type.
        await ((AsyncAwaitBestPractices.MVVM.IAsyncCommand)notification.Actions[0].Command).ExecuteAsync();

        Assert.True(notification.IsDismissed);
    }
}
