/*
 * Shows a user notification as a modal Android alert dialog and returns only after the user
 * presses one of its buttons. The dialog is built on the main thread. The notification's actions
 * map to the positive, negative and neutral buttons, and an optional checkbox writes its state
 * back to the notification. Action buttons run their command on the thread pool and complete the
 * shared TaskCompletionSource when the command finishes; with no actions, a single OK button
 * completes it directly.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using AndroidX.AppCompat.App;
using Android.Widget;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using AsyncAwaitBestPractices;
using Galsanex.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Galsanex.Droid.Services
{
    public sealed class UserNotificationService : IUserNotificationService
    {
        public async Task Show(UserNotification userNotification, ILogger logger)
        {
            // The dialog cannot be cancelled by an outside touch or the back button, so a button
            // press is the only place this source is completed.
            var taskCompletionSource = new TaskCompletionSource<bool>();

            await Device.InvokeOnMainThreadAsync(() =>
            {
                var alert = new AlertDialog.Builder(Platform.CurrentActivity);
                {
                    alert.SetTitle(userNotification.Caption);
                    alert.SetMessage(userNotification.Message);

                    if (!string.IsNullOrWhiteSpace(userNotification.CheckBoxMessage))
                    {
                        // The checkbox is added only when a message is given; without one,
                        // CheckBoxIsChecked is left untouched.
                        var checkBox = new CheckBox(Platform.CurrentActivity)
                        {
                            Text = userNotification.CheckBoxMessage
                        };
                        checkBox.SetOnCheckedChangeListener(new OnCheckedChangeListener(userNotification));
                        alert.SetView(checkBox);
                    }

                    // The action count picks the buttons in order: positive, negative, neutral.
                    // Example: two actions put Actions[0] on the positive button and Actions[1] on
                    // the negative one.
                    switch (userNotification.Actions?.Count)
                    {
                        case 3:
                            // Each click hands ExecuteAction to the thread pool and returns at
                            // once, so the UI thread is not held while the command runs.
                            alert.SetPositiveButton(userNotification.Actions[0].Caption, (b, c) => Task.Run(() => ExecuteAction(userNotification, logger, userNotification.Actions[0], taskCompletionSource)).SafeFireAndForget());
                            alert.SetNegativeButton(userNotification.Actions[1].Caption, (b, c) => Task.Run(() => ExecuteAction(userNotification, logger, userNotification.Actions[1], taskCompletionSource)).SafeFireAndForget());
                            alert.SetNeutralButton(userNotification.Actions[2].Caption, (b, c) => Task.Run(() => ExecuteAction(userNotification, logger, userNotification.Actions[2], taskCompletionSource)).SafeFireAndForget());
                            break;
                        case 2:
                            alert.SetPositiveButton(userNotification.Actions[0].Caption, (b, c) => Task.Run(() => ExecuteAction(userNotification, logger, userNotification.Actions[0], taskCompletionSource)).SafeFireAndForget());
                            alert.SetNegativeButton(userNotification.Actions[1].Caption, (b, c) => Task.Run(() => ExecuteAction(userNotification, logger, userNotification.Actions[1], taskCompletionSource)).SafeFireAndForget());
                            break;
                        case 1:
                            alert.SetPositiveButton(userNotification.Actions[0].Caption, (b, c) => Task.Run(() => ExecuteAction(userNotification, logger, userNotification.Actions[0], taskCompletionSource)).SafeFireAndForget());
                            break;
                        // Reached for null, zero, or more than three actions; null or zero gives a
                        // logged message with a single OK button.
                        case null:
                        default:
                            if (userNotification.Actions != null && userNotification.Actions.Count > 3)
                            {
                                // Thrown inside the main-thread delegate before any dialog is
                                // created, so nothing is shown for such a notification.
                                throw new NotSupportedException("User notifications with more than 3 actions are not supported");
                            }
                            else
                            {
                                logger.Info($"USER NOTIFICATION: '{userNotification.Caption}' '{userNotification.Message}'");
                                alert.SetPositiveButton(
                                    Galsanex.Properties.StringResources.OK,
                                    (b, c) => taskCompletionSource.TrySetResult(true));
                            }
                            break;
                    }

                    var dialog = alert.Create();
                    dialog.SetCanceledOnTouchOutside(false);
                    dialog.SetCancelable(false);
                    dialog?.Show();
                }
            }).ConfigureAwait(false);

            // Awaited outside the main-thread delegate, so the main thread is free while the
            // dialog is up.
            await taskCompletionSource.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Derives from Java.Lang.Object so Android can hold it as a Java listener. It keeps the
        /// notification so that every checkbox toggle updates CheckBoxIsChecked.
        /// </summary>
        public class OnCheckedChangeListener : Java.Lang.Object, CompoundButton.IOnCheckedChangeListener
        {
            private UserNotification _userNotification;

            public OnCheckedChangeListener(UserNotification userNotification)
            {
                _userNotification = userNotification;
            }

            public void OnCheckedChanged(CompoundButton buttonView, bool isChecked)
            {
                _userNotification.CheckBoxIsChecked = isChecked;
            }
        }

        /// <summary>
        /// Logs the choice, awaits the action's command, then completes the source, so the caller
        /// of Show resumes only after the command has finished.
        /// </summary>
        private static async Task ExecuteAction(Notification notification, ILogger logger, NotificationAction action, TaskCompletionSource<bool> taskCompletionSource)
        {
            logger.Info($"USER selected '{action.Caption}' on message '{notification.Message}' '{notification.Caption}'");

            try
            {
                await action.Command.ExecuteAsync();
            }
            finally
            {
                // Reached even if the command throws, so Show always returns.
                taskCompletionSource.TrySetResult(true);
            }
        }
    }
}
