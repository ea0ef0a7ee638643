/*
 * Presents notifications raised through NotificationHub as a single dialog. Each request is
 * numbered on arrival, then either shown at once or queued by priority. The bound button texts,
 * colour, check box and busy flag are filled from the visible notification. A newcomer whose
 * Priority compares lower than the visible one's takes its place, and the displaced one returns to
 * the front of its own queue. A button click copies the check box state back, starts that action's
 * command and calls DequeueOrClose, which unhooks the old notification, hides the dialog and loads
 * the next queued one; a DismissRequested event from the notification takes the same path.
 */
using AsyncAwaitBestPractices.MVVM;
using Mvvm.Core.Notification;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Mvvm.Core.ViewModel
{
    /// <summary>
    /// Shows one UserNotification at a time; the rest wait in per-priority queues. _gate guards the
    /// queues, the visible notification and the count bookkeeping in HandleNotification.
    /// </summary>
    public class UserNotificationViewModel : ViewModel
    {
        private readonly IApplication _application;
        private readonly ILog _logger;
        private readonly object _gate = new object();
        /// <summary>
        /// Maps each tracked notification, whether visible or queued, to its arrival number. The
        /// entry is removed when the notification is dismissed, and these numbers feed the "N of M"
        /// text.
        /// </summary>
        private readonly Dictionary<UserNotification, int> _notificationCount = new Dictionary<UserNotification, int>();
        /// <summary>
        /// Holds one FIFO list per priority. The visible notification is not in any list unless it
        /// was displaced by a higher-priority one.
        /// </summary>
        private readonly Dictionary<NotificationPriority, List<UserNotification>> _notifications;
        /// <summary>
        /// The command fields are created lazily by their getters. ClearBindings sets them back to
        /// null, so the next binding read builds a fresh AsyncCommand.
        /// </summary>
        private AsyncCommand _button1Command;
        private string _button1Text;
        private AsyncCommand _button2Command;
        private string _button2Text;
        private AsyncCommand _button3Command;
        private string _button3Text;
        private AsyncCommand _cancelCommand;
        private bool _checkBoxIsChecked;
        private string _checkBoxMessage;
        private DialogColorScheme _color;
        private string _errorTitle;
        private bool _isBusy;
        private bool _isButton2Visible;
        private bool _isButton3Visible;
        private bool _showNotificationCount;
        /// <summary>
        /// Grows by one per arrival and is never decremented per dismissal. It returns to 0 only
        /// once every tracked notification has left, so numbering restarts at 1 after the dialog
        /// empties.
        /// </summary>
        private int _totalNotificationCount;
        /// <summary>
        /// Null while nothing is shown. DismissRequested and Changed handlers are attached only to
        /// this notification, and they are removed before it is replaced.
        /// </summary>
        private UserNotification _visibleNotification;

        public UserNotificationViewModel(IApplication application, ILog logger)
        {
            _application = application;
            _logger = logger;

            // NotificationHub's event is static, so the hub keeps this instance reachable until
            // Dispose removes the handler.
            NotificationHub.UserNotificationRequest += WhenUserNotificationIsReceived;

            _notifications = new Dictionary<NotificationPriority, List<UserNotification>>
            {
                { NotificationPriority.Critical, new List<UserNotification>() },
                { NotificationPriority.Required, new List<UserNotification>() },
                { NotificationPriority.High, new List<UserNotification>() },
                { NotificationPriority.Medium, new List<UserNotification>() },
                { NotificationPriority.Normal, new List<UserNotification>() },
                { NotificationPriority.Low, new List<UserNotification>() }
            };
        }

        /// <summary>
        /// Static, so it is shared by all instances and reflects whichever instance last set
        /// IsVisible.
        /// </summary>
        public static bool IsNotificationVisible { get; private set; }

        /// <summary>
        /// Can-execute follows the first action of the visible notification. Buttons 2 and 3 map to
        /// the second and third actions in the same way.
        /// </summary>
        public ICommand Button1Command => _button1Command ?? (_button1Command = new AsyncCommand(ClickButton1, _ => CanClickButton1()));

        public string Button1Text
        {
            get => _button1Text;
            set
            {
                _button1Text = value;
                RaisePropertyChanged(nameof(Button1Text));
            }
        }

        public ICommand Button2Command => _button2Command ?? (_button2Command = new AsyncCommand(ClickButton2, _ => CanClickButton2()));

        public string Button2Text
        {
            get => _button2Text;
            set
            {
                _button2Text = value;
                RaisePropertyChanged(nameof(Button2Text));
            }
        }

        public bool IsButton2Visible
        {
            get => _isButton2Visible;
            set
            {
                _isButton2Visible = value;
                RaisePropertyChanged(nameof(IsButton2Visible));
            }
        }

        public ICommand Button3Command => _button3Command ?? (_button3Command = new AsyncCommand(ClickButton3, _ => CanClickButton3()));

        public string Button3Text
        {
            get => _button3Text;
            set
            {
                _button3Text = value;
                RaisePropertyChanged(nameof(Button3Text));
            }
        }

        public bool IsButton3Visible
        {
            get => _isButton3Visible;
            set
            {
                _isButton3Visible = value;
                RaisePropertyChanged(nameof(IsButton3Visible));
            }
        }

        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new AsyncCommand(Cancel, _ => CanCancel()));

        public DialogColorScheme Color
        {
            get => _color;
            set
            {
                _color = value;
                RaisePropertyChanged(nameof(Color));
            }
        }

        public string Error { get; private set; }

        /// <summary>
        /// Stores into Error but raises change notification for ErrorMessage only, so bindings to
        /// Error are not told of updates.
        /// </summary>
        public string ErrorMessage
        {
            get => Error;
            set
            {
                Error = value;
                RaisePropertyChanged(nameof(ErrorMessage));
            }
        }

        public string ErrorTitle
        {
            get => _errorTitle;
            set
            {
                _errorTitle = value;
                RaisePropertyChanged(nameof(ErrorTitle));
            }
        }

        public bool IsErrorVisible { get; private set; }

        public bool IsVisible
        {
            get => IsErrorVisible;
            set
            {
                // The previous value is captured so the event below fires only on a real change,
                // while the clearing step still runs on every false.
                var previousValue = IsErrorVisible;
                IsNotificationVisible = IsErrorVisible = value;

                if (!IsErrorVisible)
                {
                    // Hiding wipes texts and commands, so a later notification never shows stale
                    // buttons or captions.
                    ClearBindings();
                    _visibleNotification = null;
                }

                if (previousValue == value) return;

                // Hiding and then loading the next notification in DequeueOrClose raises this
                // twice: true to false, then false to true.
                RaiseIsVisibleChanged();
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => Set(ref _isBusy, value);
        }

        public string CheckBoxMessage
        {
            get => _checkBoxMessage;
            set => Set(ref _checkBoxMessage, value);
        }

        public bool CheckBoxIsChecked
        {
            get => _checkBoxIsChecked;
            set => Set(ref _checkBoxIsChecked, value);
        }

        public int TotalNotificationCount
        {
            get => _totalNotificationCount;
            set => Set(ref _totalNotificationCount, value);
        }

        public bool ShowNotificationCount
        {
            get => _showNotificationCount;
            set => Set(ref _showNotificationCount, value);
        }

        public int CurrentNotificationNumber
        {
            get
            {
                // Reads the field once so the null check and the lookup use the same reference. It
                // returns 0 when nothing is shown.
                var notification = _visibleNotification;

                if (notification != null && _notificationCount.ContainsKey(notification))
                {
                    return _notificationCount[notification];
                }

                return 0;
            }
        }

        /// <summary>
        /// With three arrivals numbered 1, 2 and 3, dismissing the first leaves total 3, so the
        /// second shows "2 of 3".
        /// </summary>
        public string NotificationCountString => $"{CurrentNotificationNumber} of {TotalNotificationCount}";

        public event EventHandler IsVisibleChanged;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                NotificationHub.UserNotificationRequest -= WhenUserNotificationIsReceived;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Always false, so the cancel command is never executable.
        /// </summary>
        private bool CanCancel() => false;

        private bool CanClickButton1() => CanExecuteAction(0);

        private bool CanClickButton2() => CanExecuteAction(1);

        private bool CanClickButton3() => CanExecuteAction(2);

        /// <summary>
        /// Returns false with no visible notification, while the notification is busy with no
        /// actions, when the index is past the action list, or when the action is null. Otherwise
        /// the action's own command decides. For example, index 2 with two actions fails the Count
        /// &gt;= 3 test.
        /// </summary>
        private bool CanExecuteAction(int actionIndex)
        {
            if (_visibleNotification != null)
            {
                if (_visibleNotification.Processing && _visibleNotification.Actions.Count == 0)
                {
                    return false;
                }

                if (_visibleNotification.Actions.Count >= actionIndex + 1)
                {
                    var action = _visibleNotification.Actions[actionIndex];

                    if (action != null)
                    {
                        return action.Command.CanExecute(null);
                    }
                }
            }

            return false;
        }

        private Task Cancel() => throw new InvalidOperationException("You can't cancel this.");

        /// <summary>
        /// The three PropertyChanged raises make bound buttons re-read their getters and pick up
        /// newly created commands.
        /// </summary>
        private void ClearBindings()
        {
            Button1Text = null;
            Button2Text = null;
            Button3Text = null;
            IsButton2Visible = false;
            IsButton3Visible = false;
            ErrorMessage = null;
            ErrorTitle = null;
            CheckBoxMessage = null;

            _button1Command = null;
            _button2Command = null;
            _button3Command = null;
            RaisePropertyChanged(nameof(Button1Command));
            RaisePropertyChanged(nameof(Button2Command));
            RaisePropertyChanged(nameof(Button3Command));
        }

        private async Task ClickButton1()
        {
            await ExecuteAction(0).ConfigureAwait(false);
        }

        private async Task ClickButton2()
        {
            await ExecuteAction(1).ConfigureAwait(false);
        }

        private async Task ClickButton3()
        {
            await ExecuteAction(2).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs under _gate and is reentrant from ExecuteAction and from dismissal requests. The
        /// shown notification's handlers and number are dropped first, then the dialog is hidden,
        /// then the next queued notification, if any, is loaded.
        /// </summary>
        private void DequeueOrClose()
        {
            lock (_gate)
            {
                if (_visibleNotification != null)
                {
                    _visibleNotification.DismissRequested -= WhenNotificationDismissalIsRequested;
                    _visibleNotification.Changed -= WhenNotificationChanges;

                    _notificationCount.Remove(_visibleNotification);

                    // The total resets only when nothing remains tracked, which keeps the numbers
                    // of still-queued notifications consistent with it.
                    if (_notificationCount.Count == 0)
                    {
                        TotalNotificationCount = 0;
                    }

                    // The counter is displayed only while more than one notification is tracked,
                    // counting the one just shown.
                    ShowNotificationCount = _notificationCount.Count > 1;

                    _visibleNotification = null;
                }

                IsVisible = false;

                // Nothing else is loaded here when every queue is empty, so the dialog stays
                // hidden.
                var notification = GetNextMessage();

                if (notification != null)
                {
                    LoadMessageData(notification);
                }

                RaisePropertyChanged(nameof(NotificationCountString));
            }
        }

        private UserNotification GetNextMessage()
        {
            // Queues are tried from Critical down to Low, and the first non-empty one wins.
            return GetNextMessage(NotificationPriority.Critical) ??
                GetNextMessage(NotificationPriority.Required) ??
                GetNextMessage(NotificationPriority.High) ??
                GetNextMessage(NotificationPriority.Medium) ??
                GetNextMessage(NotificationPriority.Normal) ??
                GetNextMessage(NotificationPriority.Low);
        }

        /// <summary>
        /// Takes from the front, so within one priority the order is first in, first out. A
        /// displaced notification inserted at index 0 resumes first.
        /// </summary>
        private UserNotification GetNextMessage(NotificationPriority priority)
        {
            if (_notifications[priority].Count > 0)
            {
                var result = _notifications[priority][0];
                _notifications[priority].RemoveAt(0);
                return result;
            }

            return null;
        }

        /// <summary>
        /// The action task is started before the dialog advances and awaited after, so the next
        /// notification is loaded while the action runs. The dialog advances even when the action
        /// could not execute.
        /// </summary>
        private async Task ExecuteAction(int actionIndex)
        {
            Task task = null;

            // The user's check box choice is written back to the notification before its action
            // runs.
            _visibleNotification.CheckBoxIsChecked = CheckBoxIsChecked;

            if (CanExecuteAction(actionIndex) && _visibleNotification.Actions.Count >= actionIndex + 1)
            {
                var action = _visibleNotification.Actions[actionIndex];
                _logger.Info("User selected '" + action.Caption + "' on message '" + _visibleNotification.Message + "'");
                task = action.Command.ExecuteAsync();
            }

            DequeueOrClose();

            if (task != null)
            {
                await task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The new notification is numbered first and only then shown or queued.
        /// </summary>
        private void HandleNotification(UserNotification notification)
        {
            lock (_gate)
            {
                // Counting happens inside the lock. A notification added twice throws here, because
                // Dictionary.Add rejects a duplicate key.
                _notificationCount.Add(notification, TotalNotificationCount + 1);
                TotalNotificationCount += 1;
                ShowNotificationCount = _notificationCount.Count > 1;

                RaisePropertyChanged(nameof(NotificationCountString));

                if (IsVisible)
                {
                    // Preemption: the displaced notification is unhooked and put back at the front
                    // of its own queue, so it keeps its arrival number and reappears before others
                    // of its priority.
                    if (notification.Priority < _visibleNotification.Priority)
                    {
                        _visibleNotification.DismissRequested -= WhenNotificationDismissalIsRequested;
                        _visibleNotification.Changed -= WhenNotificationChanges;
                        _notifications[_visibleNotification.Priority].Insert(0, _visibleNotification);
                        LoadMessageData(notification);
                    }
                    else
                    {
                        // An equal or lower priority newcomer waits at the end of its queue.
                        _notifications[notification.Priority].Add(notification);
                        _logger?.WarnFormatted(
                            "Notification '{0}' will be queued because '{1}' is visible and has higher priority",
                            notification.Caption,
                            _visibleNotification.Caption);
                    }
                }
                else
                {
                    LoadMessageData(notification);
                }
            }
        }

        /// <summary>
        /// Makes the notification the visible one, subscribes to its events, fills the bindings,
        /// and only then sets IsVisible.
        /// </summary>
        private void LoadMessageData(UserNotification notification)
        {
            _logger.Debug($"USER {notification.Severity.ToString().ToUpperInvariant()}: {notification.Message}");
            _visibleNotification = notification;

            notification.DismissRequested += WhenNotificationDismissalIsRequested;
            // Changed lets the notification update its own buttons or busy state while it is
            // shown.
            notification.Changed += WhenNotificationChanges;

            LoadUserInterfaceProperties(notification);
            IsVisible = true;
        }

        private void LoadUserInterfaceProperties(UserNotification notification)
        {
            DialogColorScheme color;

            // Warning maps to yellow, Error to red and Success to green; every other severity
            // falls to black.
            switch (notification.Severity)
            {
                case NotificationSeverity.Warning:
                    color = DialogColorScheme.Yellow;
                    break;

                case NotificationSeverity.Error:
                    color = DialogColorScheme.Red;
                    break;

                case NotificationSeverity.Success:
                    color = DialogColorScheme.Green;
                    break;

                default:
                    color = DialogColorScheme.Black;
                    break;
            }

            // A notification that is processing with no actions shows a busy state with no button
            // captions and only the first button's slot left.
            if (notification.Processing && notification.Actions.Count == 0)
            {
                Button1Text = string.Empty;
                Button2Text = string.Empty;
                Button3Text = string.Empty;
                IsButton2Visible = false;
                IsButton3Visible = false;
                IsBusy = true;
            }
            else
            {
                // Here IsBusy still follows Processing, but the buttons come from the actions.
                IsBusy = notification.Processing;

                // Only the first three actions are shown; any beyond the third are ignored.
                if (notification.Actions.Count >= 3)
                {
                    var action1 = notification.Actions[0];
                    var action2 = notification.Actions[1];
                    var action3 = notification.Actions[2];
                    Button1Text = action1.Caption;
                    Button2Text = action2.Caption;
                    Button3Text = action3.Caption;
                    IsButton2Visible = true;
                    IsButton3Visible = true;
                }
                else if (notification.Actions.Count == 2)
                {
                    var action1 = notification.Actions[0];
                    var action2 = notification.Actions[1];
                    Button1Text = action1.Caption;
                    Button2Text = action2.Caption;
                    Button3Text = string.Empty;
                    IsButton3Visible = false;
                    IsButton2Visible = true;
                }
                else if (notification.Actions.Count == 1)
                {
                    var action1 = notification.Actions[0];
                    Button1Text = action1.Caption;
                    Button2Text = string.Empty;
                    Button3Text = string.Empty;
                    IsButton2Visible = false;
                    IsButton3Visible = false;
                }
                else
                {
                    // With no actions the first button is captioned "Ok". Its command still checks
                    // CanExecuteAction(0), which returns false for an empty action list.
                    Button1Text = "Ok";
                    Button2Text = string.Empty;
                    Button3Text = string.Empty;
                    IsButton2Visible = false;
                    IsButton3Visible = false;
                }
            }

            ErrorMessage = notification.Message;
            ErrorTitle = notification.Caption;
            CheckBoxMessage = notification.CheckBoxMessage;
            CheckBoxIsChecked = notification.CheckBoxIsChecked;
            Color = color;

            // Re-evaluates can-execute for the commands that exist so button enablement matches
            // the newly loaded actions.
            InvalidateCommands();
        }

        private void InvalidateCommands()
        {
            _button1Command?.InvalidateCanExecute();
            _button2Command?.InvalidateCanExecute();
            _button3Command?.InvalidateCanExecute();
            _cancelCommand?.InvalidateCanExecute();
        }

        /// <summary>
        /// Re-renders from the sender under _gate. Only the visible notification is subscribed, so
        /// the sender is the one on screen.
        /// </summary>
        private void WhenNotificationChanges(object sender, EventArgs e)
        {
            lock (_gate)
            {
                if (!(sender is UserNotification notification)) return;

                LoadUserInterfaceProperties(notification);
            }
        }

        /// <summary>
        /// Command state is refreshed after dismissal because the buttons now belong to the next
        /// notification, or to none.
        /// </summary>
        private void WhenNotificationDismissalIsRequested(object sender, EventArgs e)
        {
            DequeueOrClose();

            InvalidateCommands();
        }

        private void WhenUserNotificationIsReceived(object sender, NotificationEventArgs<UserNotification> e)
        {
            HandleNotification(e.Notification);
        }

        protected virtual void RaiseIsVisibleChanged()
        {
            // Marshals the event onto the UI thread through the application, since IsVisible can
            // change on whatever thread raised a notification.
            _application.InvokeOnUI(() => IsVisibleChanged?.Invoke(this, EventArgs.Empty));
        }
    }
}
