/*
 * Maps notification severity to colors and turns a toast notification into snackbar options. The
 * background and text colors come from the same severity, and the action button uses the text
 * color. Severities other than Success, Error and Warning fall back to the info colors.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Galsanex;
using Galsanex.Properties;
using Xamarin.CommunityToolkit.UI.Views.Options;
using Xamarin.Forms;

namespace Mvvm.Core.Notification
{
    public static class NotificationExtensions
    {
        public static Color GetBackgroundColor(this NotificationSeverity severity) =>
            severity switch
                   {
                       NotificationSeverity.Success => ResourceKeys.SuccessColor,
                       NotificationSeverity.Error   => ResourceKeys.ErrorColor,
                       NotificationSeverity.Warning => ResourceKeys.WarningColor,
                       _                            => ResourceKeys.InfoColor,
                   };

        public static Color GetTextColor(this NotificationSeverity severity) =>
            severity switch
                   {
                       NotificationSeverity.Success => ResourceKeys.OnSuccessColor,
                       NotificationSeverity.Error   => ResourceKeys.OnErrorColor,
                       NotificationSeverity.Warning => ResourceKeys.OnWarningColor,
                       _                            => ResourceKeys.OnInfoColor,
                   };

        /// <summary>
        /// With no action, the button is a Dismiss button that does nothing; otherwise it runs the
        /// action's command, and a missing caption falls back to OK.
        /// </summary>
        static SnackBarActionOptions GetSnackbarAction(this ToastNotification toastNotification)
        {
            if (toastNotification.Action is null)
            {
                return new SnackBarActionOptions { Action = () => Task.CompletedTask, ForegroundColor = toastNotification.Severity.GetTextColor(), Text = StringResources.Dismiss };
            }
            else
            {
                return new SnackBarActionOptions { Action = () => toastNotification.Action.Command.ExecuteAsync(), ForegroundColor = toastNotification.Severity.GetTextColor(), Text = toastNotification.Action.Caption ?? StringResources.OK };
            }
        }

        /// <summary>
        /// Used when the toast has no timeout of its own; for example, a null Timeout gives a
        /// snackbar shown for six seconds.
        /// </summary>
        static readonly TimeSpan DefaultToastDuration = TimeSpan.FromSeconds(6);

        /// <summary>
        /// The snackbar always has exactly one action button.
        /// </summary>
        public static SnackBarOptions GetSnackbarOptions(this ToastNotification toastNotification) => new()
                                                                                                      {
                                                                                                          Actions         = new[] { toastNotification.GetSnackbarAction() },
                                                                                                          BackgroundColor = toastNotification.Severity.GetBackgroundColor(),
                                                                                                          Duration        = toastNotification.Timeout ?? DefaultToastDuration,
                                                                                                          MessageOptions  = new MessageOptions { Foreground = toastNotification.Severity.GetTextColor() },
                                                                                                      };
    }
}
