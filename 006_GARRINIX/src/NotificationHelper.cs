/*
 * Static relay for notifications. Code calls SendToast or SendUser, and whatever handlers are
 * subscribed to the matching event receive the sender and a NotificationArgs with message,
 * caption, severity and action group. With no subscriber, the call does nothing.
 */
namespace GARRINIX;

public static class NotificationHelper
{
    /// <summary>
    /// Static events keep their subscribers referenced until those subscribers unsubscribe.
    /// </summary>
    public static event EventHandler<NotificationArgs>? Toast;

    public static event EventHandler<NotificationArgs>? User;

    public static void SendToast(object sender, NotificationArgs args)
    {
        Toast?.Invoke(sender, args);
    }

    public static void SendUser(object sender, NotificationArgs args)
    {
        User?.Invoke(sender, args);
    }
}

public class NotificationArgs : EventArgs
{
    public NotificationArgs(string message, string caption, Severity severity, NotificationActionGroup actionGroup = NotificationActionGroup.None)
    {
        Message = message;
        Caption = caption;
        Severity = severity;
        ActionGroup = actionGroup;
    }
    public NotificationActionGroup ActionGroup { get; }
    public string Caption { get; }
    public string Message { get; }
    public Severity Severity { get; }
}
