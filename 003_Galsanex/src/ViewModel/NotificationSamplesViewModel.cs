/*
 * A screen view model that builds a list of named demo entries, each wrapping a lambda that shows
 * a toast, a user notification, a progress message or a banner, and holds editable fields for
 * composing a custom user notification. The sample list is built in OnAppearing after the base
 * call returns, so Samples stays null until the screen first appears, and each later appearance
 * replaces it with a new list. The custom path runs from ShowCustomUserNotificationCommand through
 * a fire-and-forget call to ShowCustomUserNotification. That method clamps the action count to
 * 0..3 and shows a blocking notification when the count is zero, or a notification with action
 * buttons otherwise.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Galsanex.ViewModel {
    public class NotificationSamplesViewModel : ScreenViewModel<NotificationSamplesMessage> {
        private IReadOnlyList<NotificationSample> _samples;
        private string _userNotificationCaption;
        private string _userNotificationCheckboxText;
        private string _userNotificationMessage;
        /// <summary>
        /// Starts at 0, so until the user changes it the custom command shows the blocking variant
        /// without actions.
        /// </summary>
        private int _userNotificationNumberOfActions;

        public NotificationSamplesViewModel() {
            UserNotificationCaption = "Lorem ipsum dolor sit amet, consectetur adipiscing elit. Nullam ac dolor vitae purus lobortis tincidunt.";
            UserNotificationMessage = "Lorem ipsum dolor sit amet, consectetur adipiscing elit. Nullam ac dolor vitae purus lobortis tincidunt.";
            UserNotificationCheckboxText = "Lorem ipsum dolor sit amet, consectetur adipiscing elit. Nullam ac dolor vitae purus lobortis tincidunt.";

            // RelayCommand takes a synchronous handler here, so the asynchronous work is started
            // from ShowCustomUserNotificationCommand_Clicked rather than awaited by the command.
            ShowCustomUserNotificationCommand = new RelayCommand(ShowCustomUserNotificationCommand_Clicked);
        }

        public IReadOnlyList<NotificationSample> Samples {
            get => _samples;
            // The list is only ever replaced as a whole and never changed in place, so a view must
            // listen for this property's change rather than for collection changes.
            private set => SetProperty(ref _samples, value);
        }

        public RelayCommand ShowCustomUserNotificationCommand { get; }

        public string UserNotificationCaption {
            get => _userNotificationCaption;
            set => SetProperty(ref _userNotificationCaption, value);
        }

        public string UserNotificationCheckboxText {
            get => _userNotificationCheckboxText;
            set => SetProperty(ref _userNotificationCheckboxText, value);
        }

        public string UserNotificationMessage {
            get => _userNotificationMessage;
            set => SetProperty(ref _userNotificationMessage, value);
        }

        /// <summary>
        /// The setter accepts any int; the 0..3 range is applied only when
        /// ShowCustomUserNotification runs and writes the clamped value back. For example, entering
        /// 7 leaves 7 here until the command runs, and then it becomes 3.
        /// </summary>
        public int UserNotificationNumberOfActions {
            get => _userNotificationNumberOfActions;
            set => SetProperty(ref _userNotificationNumberOfActions, value);
        }

        public override async Task OnAppearing(NotificationSamplesMessage message) {
            // The base handling runs first; only after it completes is the sample list built.
            await base.OnAppearing(message);

            // Nothing is shown while building the list; each lambda runs only when its entry's
            // Command executes, and every click creates new notification objects.
            Samples = new List<NotificationSample> {
                new("Normal Toast", () => ToastNotification.Show("This is a normal toast")),
                new("Error Toast", () => ToastNotification.ShowError("This is an error toast")),
                new("Warning Toast", () => ToastNotification.ShowWarning("This is a warning toast")),
                new("Success Toast", () => ToastNotification.ShowSuccess("This is a success toast")),
                new("Toast With Action", () => ToastNotification.Show("This is a toast with an action", notificationAction: NotificationAction.ForAction(() => ToastNotification.ShowSuccess("Action clicked!"), "Action"))),
                new("OK Notification", () => UserNotification.ShowNormal("This is a user notification with no actions", "User Notification")),
                new("Success Notification", () => UserNotification.ShowSuccess("This is a success user notification", "User Notification")),
                new("Warning Notification", () => UserNotification.ShowWarning("This is a warning user notification", "User Notification")),
                new("Error Notification", () => UserNotification.ShowError("This is an error user notification", "User Notification")),
                new("Indeterminate Progress", () => {
                    // The null progress makes this progress message indeterminate. Each click gets
                    // its own CancellationTokenSource, whose token the AfterHidden callback checks
                    // to tell a cancelled hide from a normal one.
                    var progressMessage = new ProgressMessage("Indeterminate status", null, true, new CancellationTokenSource());
                    // The callback is registered before Show, so it is already attached whenever
                    // the message is hidden.
                    progressMessage.AfterHidden(async m => {
                        if(m.CancellationToken.IsCancellationRequested) {
                            await ToastNotification.ShowWarning("Operation cancelled!");
                        }
                    });
                    return progressMessage.Show();
                }),
                new("Busy Notification", () => {
                    var busyMessage = new UserNotification("Busy Notification", "User Notification", NotificationSeverity.Normal) {
                        Processing = true
                    };

                    return busyMessage.Show();
                }),
                new("Notification With Checkbox", () => {
                    var busyMessage = new UserNotification("Busy Notification", "User Notification", checkBoxMessage: "Checkbox Content");
                    return busyMessage.Show();
                }),
                new("Determinate Progress", () => {
                    // Progress is fixed at 50 percent; nothing in this sample updates it, so it
                    // stays there until the message is hidden.
                    var progressMessage = new ProgressMessage("Determinate status", Progress.FromPercentage(50), true, new CancellationTokenSource());
                    progressMessage.AfterHidden(async m => {
                        if(m.CancellationToken.IsCancellationRequested) {
                            await ToastNotification.ShowWarning("Operation cancelled!");
                        }
                    });
                    return progressMessage.Show();
                }),
                new("Non-blocking Progress", async () => {
                    // Non-blocking and not cancelable, so this sample ends it through the toast,
                    // the dismiss handler or the timer below. ConfigureAwait(false) lets the rest
                    // of the lambda continue off the calling context.
                    var progressMessage = new ProgressMessage("Non-blocking status", cancelable: false) { Type = ScreenRequestType.NonBlocking };
                    await progressMessage.Show().ConfigureAwait(false);

                    // The toast's Cancel action hides the progress message, and the toast times
                    // out after 10 seconds.
                    var toastNotification = await ToastNotification.Show(
                        "Non-Blocking Progress Visible",
                        notificationAction: NotificationAction.ForAction(() => progressMessage.Hide(),
                            Properties.StringResources.Cancel),
                        timeout: System.TimeSpan.FromSeconds(10));
                    // Dismissing the toast also hides the progress, so the progress message does
                    // not outlive the toast when the user closes it.
                    toastNotification.DismissRequested += async (a, b) => await progressMessage.Hide().ConfigureAwait(false);

                    // The timer hides the progress after 10 seconds, matching the toast timeout,
                    // without being awaited, so the lambda returns at once. Hide can therefore be
                    // reached up to three times: through the action, the dismiss handler and the
                    // timer.
                    Task.Delay(System.TimeSpan.FromSeconds(10))
                        .ContinueWith(_ => progressMessage.Hide())
                        .SafeFireAndForget();
                }),
                new("Single Action Banner", () => BannerNotification.Show("One line text string with one action", NotificationAction.ForAction(() => ToastNotification.Show("Action 1"), "action"))),
                new("Single Action Banner (Long Message)", async () => await BannerNotification.Show("Two line text string with one action. One to two lines is prefereable on mobile and tablet.", NotificationAction.ForAction(() => ToastNotification.Show("Action 1"), "action"))),
                new("Double Action Banner", () => BannerNotification.Show("One line text string with two actions", NotificationAction.ForAction(() => ToastNotification.Show("Action 1"), "action 1"), NotificationAction.ForAction(() => ToastNotification.Show("Action 2"), "action 2"))),
                new("Double Action Banner (Long Message)", () => BannerNotification.Show("Two line text string with two actions. One to two lines is prefereable on mobile and tablet.", NotificationAction.ForAction(() => ToastNotification.Show("Action 1"), "action 1"), NotificationAction.ForAction(() => ToastNotification.Show("Action 2"), "action 2"))),
                new("Double Action Banner (Long Action Text)", () => BannerNotification.Show("Two line text string with two actions. One to two lines is prefereable on mobile and tablet.", NotificationAction.ForAction(() => ToastNotification.Show("Action 1"), "Really long text for action number 1"), NotificationAction.ForAction(() => ToastNotification.Show("Action 2"), "Really long text for action number 2"))),
                new("Error Banner", () => BannerNotification.ShowError("One line text string with one action", NotificationAction.ForAction(() => ToastNotification.Show("Action 1"), "action"))),
                new("Warning Banner", () => BannerNotification.ShowWarning("One line text string with one action", NotificationAction.ForAction(() => ToastNotification.Show("Action 1"), "action"))),
                new("Success Banner", () => BannerNotification.ShowSuccess("One line text string with one action", NotificationAction.ForAction(() => ToastNotification.Show("Action 1"), "action"))),
                new("Normal Banner", async () => await BannerNotification.Show("One line text string with one action", NotificationAction.ForAction(() => ToastNotification.Show("Action 1"), "action"))),
                new("Icon Banner", async () => await IconBannerNotification.Send("One line text string with one action", AppIcon.ActivityDevice, NotificationAction.ForAction(() => ToastNotification.Show("Action 1"), "action")))
            };
        }

        private async Task ShowCustomUserNotification() {
            // The count is clamped in place: -2 becomes 0 and 5 becomes 3. The clamped value is
            // written back through the property.
            if(UserNotificationNumberOfActions < 0) {
                UserNotificationNumberOfActions = 0;
            } else if(UserNotificationNumberOfActions > 3) {
                UserNotificationNumberOfActions = 3;
            }

            // With zero actions the notification is blocking and has only the checkbox text.
            if(UserNotificationNumberOfActions == 0) {
                var notification = new BlockingUserNotification(
                        UserNotificationMessage,
                        UserNotificationCaption,
                        NotificationSeverity.Normal
                    ) {
                        CheckBoxMessage = UserNotificationCheckboxText
                    };

                // Show displays the notification, and awaiting the notification object itself
                // waits until it is closed. Only then is CheckBoxIsChecked read, so the toast
                // reports the final checkbox state.
                await notification.Show();
                await notification;
                await ToastNotification.Show($"Notification dismissed. Checkbox ticked? {notification.CheckBoxIsChecked}");

            } else {
                // The count here is 1, 2 or 3, because zero took the other branch and the value
                // was clamped above.
                var notification = new UserNotification(UserNotificationMessage, UserNotificationCaption, checkBoxMessage: UserNotificationCheckboxText);
                var notificationActions = new NotificationAction[UserNotificationNumberOfActions];
                for(int i = 0; i < UserNotificationNumberOfActions; i++) {
                    // The label is built right away, giving "Action 1" to "Action 3". The click
                    // handler reads notification.CheckBoxIsChecked only when clicked, so it
                    // reports the checkbox state at that moment.
                    notificationActions[i] = NotificationAction.ForAction(() => ToastNotification.Show($"Action Clicked. Checkbox ticked? {notification.CheckBoxIsChecked}"), $"Action {i + 1}");
                }

                // The actions are attached before Show so that the buttons are present when the
                // notification appears.
                notification.SetUserActions(notificationActions);
                await notification.Show();
            }
        }

        private void ShowCustomUserNotificationCommand_Clicked() {
            // SafeFireAndForget starts the task without awaiting it, so the command returns at
            // once and exceptions from the task are not passed back to the command.
            ShowCustomUserNotification().SafeFireAndForget();
        }

        /// <summary>
        /// Pairs a display name with an AsyncRelayCommand, built from either a synchronous or an
        /// asynchronous delegate.
        /// </summary>
        public class NotificationSample {
            public NotificationSample(string name, System.Action commandAction) {
                // The synchronous delegate is adapted by running it and returning a completed
                // Task. Any Task started inside it is not awaited, so the command finishes as soon
                // as the delegate returns.
                Command = new AsyncRelayCommand(() => {
                    commandAction();
                    return Task.CompletedTask;
                });

                Name = name;
            }

            public NotificationSample(string name, System.Func<Task> commandAction) {
                // The asynchronous delegate is passed straight through, so the command's execution
                // lasts until the returned Task completes.
                Command = new AsyncRelayCommand(commandAction);
                Name = name;
            }

            public ICommand Command { get; }

            public string Name { get; }
        }
    }
}
