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
}
