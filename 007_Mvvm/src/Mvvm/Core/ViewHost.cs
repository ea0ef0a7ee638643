/*
 * Decides which screen and which dialog are visible in the host, keeping displaced or outranked
 * requests in per-priority queues and restoring them as the visible ones are hidden. Showing goes
 * through InternalShowView, which hands dialogs to ShowDialog or swaps the current screen. It
 * resolves a view from the factory or a weakly held cache, binds the view model on the UI thread
 * and passes the view to the presenter. Hiding goes through HideView, which lets the request
 * cancel, then delegates to HideDialog or clears the current screen and shows the next queued
 * request from the highest non-empty priority. NavigateBack and NavigateHome are built on hiding,
 * and the show and hide paths end by refreshing the back command and usually by raising
 * ScreenChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using DorneBex.Mvvm.ViewModel;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;

namespace Mvvm.Core
{
    public class ViewHost : IViewHost, IViewNavigation
    {
        /// <summary>
        /// A list of action messages that have come to this view host to be displayed
        /// </summary>
        private readonly Dictionary<NotificationPriority, List<ScreenRequest>> _dialogMessages;

        private readonly IViewFactory _factory;

        private readonly ILog _logger;

        private readonly IApplication _app;

        /// <summary>
        /// A list of action messages that have come to this view host to be displayed
        /// </summary>
        private readonly Dictionary<NotificationPriority, List<ScreenRequest>> _messages;

        private readonly UserNotificationViewModel _notifications;

        private readonly IViewPresenter _presenter;

        /// <summary>
        /// Holds the view built for each screen message through a weak reference, so a screen that
        /// was displaced into a queue and later restored reuses its still-alive view and is flagged
        /// as a reshow; hiding a message removes its entry.
        /// </summary>
        private readonly Dictionary<ScreenChangeMessage, WeakReference<IView>> _views =
            new Dictionary<ScreenChangeMessage, WeakReference<IView>>();

        /// <summary>
        /// Visible non-dialog screen; assign it only through the Current property so the event
        /// subscriptions move with it.
        /// </summary>
        private ScreenRequest _current;

        /// <summary>
        /// Visible dialog, tracked apart from Current and set without any event wiring; it takes
        /// precedence over Current in CurrentScreen and NavigateBack.
        /// </summary>
        private ScreenRequest _currentDialog;

        /// <summary>
        /// When true, NavigateHome stops with one entry left in ViewStackCount and treats it as the
        /// home screen; when false it tries to empty the host.
        /// </summary>
        public bool HomeIsOnStack { get; set; } = true;

        public ViewHost(IViewFactory factory, IViewPresenter presenter, IViewModelLocator locator, ILog logger, IApplication app)
        {
            _factory = factory;
            _presenter = presenter;
            _logger = logger;
            _app = app;
            // Every priority key is created up front, so indexing a queue by any of these six
            // values never misses. Displaced requests are inserted at index 0 and late arrivals
            // appended, and GetNextMessage takes index 0.
            _messages = new Dictionary<NotificationPriority, List<ScreenRequest>>
            {
                {NotificationPriority.Critical, new List<ScreenRequest>()},
                {NotificationPriority.Required, new List<ScreenRequest>()},
                {NotificationPriority.High, new List<ScreenRequest>()},
                {NotificationPriority.Medium, new List<ScreenRequest>()},
                {NotificationPriority.Normal, new List<ScreenRequest>()},
                {NotificationPriority.Low, new List<ScreenRequest>()}
            };
            // Same per-priority queue layout as _messages, used only for dialog requests waiting
            // behind the visible dialog.
            _dialogMessages = new Dictionary<NotificationPriority, List<ScreenRequest>>
            {
                {NotificationPriority.Critical, new List<ScreenRequest>()},
                {NotificationPriority.Required, new List<ScreenRequest>()},
                {NotificationPriority.High, new List<ScreenRequest>()},
                {NotificationPriority.Medium, new List<ScreenRequest>()},
                {NotificationPriority.Normal, new List<ScreenRequest>()},
                {NotificationPriority.Low, new List<ScreenRequest>()}
            };

            // The notification view model comes from the application-wide context and is kept for
            // the host's lifetime; its visibility drives NotificationContent, HasView and
            // CanNavigateBack.
            _notifications = locator.GetFromKernel<UserNotificationViewModel>(ViewContext.Application, false, null);
            _notifications.IsVisibleChanged += WhenNotificationVisibilityChanges;
        }

        private ScreenRequest Current
        {
            get => _current;
            // Detaches handlers from the outgoing request before the swap and attaches them to the
            // incoming one, so only the visible screen's view model raises InvalidateTitle and
            // only its message's Invalidate refreshes the back command. Assigning the same request
            // unsubscribes and resubscribes, leaving a single subscription.
            set
            {
                if (_current?.ViewModel != null) _current.ViewModel.PropertyChanged -= OnCurrentViewModelPropertyChanged;
                if (_current != null) _current.Message.Invalidate -= OnMessageInvalidate;

                _current = value;

                if (_current?.ViewModel != null) _current.ViewModel.PropertyChanged += OnCurrentViewModelPropertyChanged;
                if (_current != null) _current.Message.Invalidate += OnMessageInvalidate;
            }
        }

        /// <summary>
        /// Null when nothing is shown or the current screen's view model has no title; a visible
        /// dialog never supplies the title.
        /// </summary>
        public string Title
        {
            get
            {
                TryGetViewTitle(out var result);
                return result;
            }
        }

        public bool HasDialog => _currentDialog != null;
        
        public Task ShowView(ScreenRequest request)
        {
            //Validate if the request has a view
            if (request.ViewModel == null)
                throw new InvalidOperationException("Viewmodel must be set on screen request before calling show view");

            return InternalShowView(request);
        }

        public Task HideView(ScreenRequest screenRequest) => HideView(screenRequest, false);

        /// <summary>
        /// Created lazily on first read and then reused; its CanExecute ignores the parameter and
        /// defers to CanNavigateBack, and InvalidateCommands asks it to requery.
        /// </summary>
        public ICommand NavigateBackCommand =>
            _navigateBackCommand ?? (_navigateBackCommand = new AsyncCommand(NavigateBack, _ => CanNavigateBack()));

        /// <summary>
        /// True while a screen, a dialog or the notification overlay is showing; queued requests
        /// alone do not count.
        /// </summary>
        public bool HasView => Current != null || _currentDialog != null || _notifications.IsVisible;

        /// <summary>
        /// A visible dialog shadows the current screen, so this is the dialog's message whenever
        /// one is shown.
        /// </summary>
        public ScreenChangeMessage CurrentScreen => _currentDialog?.Message ?? Current?.Message;

        /// <summary>
        /// Counts the current screen plus every queued screen and dialog request, but not the
        /// visible dialog. For example, a current screen, two queued screens and one queued dialog
        /// give 1 + 2 + 1 = 4, with or without a dialog showing.
        /// </summary>
        public int ViewStackCount
        {
            get
            {
                var count = (Current != null ? 1 : 0);
                foreach (var message in _dialogMessages)
                    count += message.Value.Count;
                foreach (var message in _messages)
                    count += message.Value.Count;
                return count;
            }
        }

        public IReadOnlyList<ScreenChangeMessage> Stack => GetCurrentViewStack();

        /// <summary>
        /// Lists queued screen messages, then queued dialog messages, each grouped by descending
        /// priority key and in queue order within a priority. It ends with CurrentScreen unless
        /// that is already listed, so while a dialog is visible the current screen's message is
        /// left out.
        /// </summary>
        private List<ScreenChangeMessage> GetCurrentViewStack()
        {
            var stack = new List<ScreenChangeMessage>();

            stack.AddRange(_messages.OrderByDescending(v => v.Key).SelectMany(m => m.Value.Select(r => r.Message)));
            stack.AddRange(_dialogMessages.OrderByDescending(v => v.Key).SelectMany(m => m.Value.Select(r => r.Message)));

            if (CurrentScreen != null && !stack.Contains(CurrentScreen)) stack.Add(CurrentScreen);

            return stack;
        }


        public event EventHandler InvalidateTitle;

        /// <summary>
        ///     Is notification visible
        /// </summary>
        public bool IsNotificationVisible => _notifications.IsVisible;

        /// <summary>
        /// Reports through the return value whether a title was found; false covers both having no
        /// view and having an untitled view model.
        /// </summary>
        public bool TryGetViewTitle(out string title)
        {
            if (!HasView)
            {
                title = null;
                return false;
            }

            // Only Current is consulted, so a host showing just a dialog or the notification
            // returns false here although HasView is true.
            if (Current?.ViewModel is ITitledScreenViewModel activeViewModel)
            {
                title = activeViewModel.Title;
                return true;
            }

            title = null;
            return false;
        }

        public void NotifyClosing()
        {
            RaiseClosing();
        }

        /// <summary>
        ///     Raised when the entire app is being requested to close and isn't cancellable
        /// </summary>
        public event EventHandler Closing;

        public event EventHandler ScreenChanged;

        public void Register<TViewModel, TView>() where TViewModel : ViewModelBase where TView : IView
        {
            _factory.Register<TViewModel, TView>();
        }

        public bool IsNavigatingHome { get; private set; } = false;
        /// <summary>
        /// Navigates back in home mode, which skips view model back handlers, until only the home
        /// entry remains in ViewStackCount, or none when HomeIsOnStack is false. IsNavigatingHome
        /// stays true for the whole loop so HideDialog does not present queued dialogs, and the
        /// finally resets it even if a hide throws.
        /// </summary>
        public async Task<bool> NavigateHome()
        {
            IsNavigatingHome = true;
            try
            {
                BackNavigationArgs args = new BackNavigationArgs();
                int failed = 0;
                // ViewStackCount is re-read on each pass because every hide pops, and may reshow,
                // a queued request.
                while (ViewStackCount > (HomeIsOnStack ? 1 : 0))
                {
                    var result = await NavigateBack(args, true);
                    // A false result means a hide was cancelled or there was nothing left to hide,
                    // so the whole navigation reports failure.
                    if (result == false)
                    {
                        //We got a result of false, so a view decided not to cooperate
                        _logger.Warn("Failed to navigate back when navigating home");
                        return false;
                    }
                    if (result == null)
                    {
                        failed++;
                        _logger.Warn("Back navigation was indeterminant");
                        // failed > 4 lets four consecutive indeterminate results pass and aborts
                        // on the fifth.
                        if (failed > 4)
                        {
                            _logger.Error("Failed to navigate home");
                            return false;
                        }
                        else continue;
                    }    

                    // A successful step resets the counter, so only consecutive indeterminate
                    // results count toward the limit.
                    failed = 0;
                }

                InvalidateCommands();
                return true;
            }
            finally
            {
                IsNavigatingHome = false;
            }
        }

        public virtual void RaiseInvalidateTitle()
        {
            InvalidateTitle?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The visible message signals a state change, so the back command's CanExecute is
        /// re-evaluated.
        /// </summary>
        private void OnMessageInvalidate(object sender, EventArgs e)
        {
            InvalidateCommands();
        }

        /// <summary>
        /// Forwards only Title changes of the current view model, as InvalidateTitle.
        /// </summary>
        private void OnCurrentViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ITitledScreenViewModel.Title)) RaiseInvalidateTitle();
        }

        /// <summary>
        /// A fresh view is built and bound each time the overlay becomes visible and dropped when
        /// it hides. ScreenChanged and the command refresh follow because HasView and
        /// CanNavigateBack depend on the overlay.
        /// </summary>
        private void WhenNotificationVisibilityChanges(object sender, EventArgs e)
        {
            if (_notifications.IsVisible)
            {
                var viewType = _factory.GetViewType(_notifications);
                var view = _factory.GetView(viewType);
                view.DataContext = _notifications;
                _presenter.NotificationContent = view;
            }
            else _presenter.NotificationContent = null;

            RaiseScreenChanged();
            InvalidateCommands();
        }

        /// <summary>
        /// The command is null until NavigateBackCommand is first read, hence the null check.
        /// </summary>
        private void InvalidateCommands()
        {
            _navigateBackCommand?.InvalidateCanExecute();
        }

        /// <summary>
        /// isReshow is true when a queued request is being restored, and it also becomes true when
        /// a live cached view is found. The finally block runs on every path, including the early
        /// returns for already-visible and outranked requests. It raises ScreenChanged, waits for
        /// OnAppearing, and calls OnAppeared if the request ended up visible or queued.
        /// </summary>
        private async Task InternalShowView(ScreenRequest request, bool isReshow = false)
        {
            Task prepareToShow = null;
            try
            {
                _logger.InfoFormatted("Received show view request for {0} of type {1}", request.Message.GetType().Name,
                    request.Type);

                var viewModel = request.ViewModel;
                if (request.Type == ScreenRequestType.Dialog)
                {
                    // OnAppearing runs on a pool thread alongside presenting, and the finally
                    // awaits it. For dialogs it receives the caller's isReshow, before ShowDialog
                    // checks the view cache.
                    prepareToShow = Task.Run(() => request.OnAppearing(this, viewModel, isReshow));
                    await ShowDialog(request);
                    return;
                }

                // Matching on message and view model also treats a new request object for the same
                // screen as already visible.
                if (Current != null)
                {
                    //We are already visible and on top; no need to replace ourselves
                    if (Current == request || (Current.Message == request.Message && Current.ViewModel == request.ViewModel))
                    {
                        _logger.Debug($"Screen {request.Message} is already visible");
                        return;
                    }

                    // A request whose priority value is less than or equal to the current one's
                    // takes over, and the displaced screen goes to the front of its queue so it is
                    // restored first. Otherwise the request is appended to its own queue and the
                    // screen stays as it is. For example, with equal priorities the newer request
                    // always replaces, and the older one returns when the newer one is hidden.
                    if (request.Message.Priority <= Current.Message.Priority)
                    {
                        _messages[Current.Message.Priority].Insert(0, Current);
                        _logger.InfoFormatted("Replacing existing screen {0} with {1}",
                            Current.Message.GetViewModelType().Name, viewModel.GetType().Name);
                    }
                    else
                    {
                        _messages[request.Message.Priority].Add(request);
                        _logger.InfoFormatted("The current view {0} has a higher priority than {1}", Current.ViewModel,
                            viewModel);
                        return;
                    }
                }

                var viewType = _factory.GetViewType(viewModel);
                if (viewType == null)
                    throw new NullReferenceException(string.Format(
                        "Failed to find a view type for view model '{0}'.  Make sure type is registered or follows naming convention.",
                        viewModel));

                // A missing entry and a collected view both fall back to building a new view;
                // reference keeps any existing weak reference so it can be retargeted instead of
                // replaced.
                if (!_views.TryGetValue(request.Message, out var reference) || !reference.TryGetTarget(out var view))
                    view = null;

                if (view != null) isReshow = true;
                request.IsReshow = isReshow;

                if (view == null) 
                    view = _factory.GetView(viewType);
                
                if (view == null)
                    throw new ArgumentNullException(nameof(viewModel),
                        $"Failed to find a view of type '{viewType}' for view model '{viewModel}'");

                //Set our dictionary to point to our new view
                if (reference != null)
                    reference.SetTarget(view);
                else
                    _views[request.Message] = new WeakReference<IView>(view);

                // DataContext is set on the UI thread and only when unset, so a reused view keeps
                // its binding. Because of ConfigureAwait(false), the steps after this await are
                // not bound to the UI thread.
                await _app.InvokeOnUIAsync(() =>
                {
                    if (view.DataContext == null)
                        view.DataContext = viewModel;
                }).ConfigureAwait(false);

                prepareToShow = Task.Run(() => request.OnAppearing(this, viewModel, isReshow));
                object us = view;
                // The cache keeps the wrapper, but the presenter receives the wrapped view.
                if (view is ViewWrapper wrapper)
                    us = wrapper.View;
                await _presenter.ShowView(us, request).ConfigureAwait(false);
                // Current is assigned only after the presenter has shown the view, which also
                // moves the event subscriptions to this request.
                Current = request;
            }
            catch (Exception exception)
            {
                _logger.Error(exception.Message, exception);
                throw;
            }
            finally
            {
                InvalidateCommands();

                RaiseScreenChanged();
                // OnAppearing is awaited first so OnAppeared never starts before it has finished.
                if (prepareToShow != null) await prepareToShow.ConfigureAwait(false);
                 
                // Queued requests appear in GetCurrentViewStack, so an outranked request that was
                // only queued also receives OnAppeared; one hidden while appearing does not.
                if (Current == request || _currentDialog == request || GetCurrentViewStack().Contains(request.Message))
                    await request.Message.OnAppeared(this, request.ViewModel, isReshow).ConfigureAwait(false);

                else _logger.Warn($"{request.Message} did not get added to the view stack. May have been hidden while appearing.");
            }
        }

        /// <summary>
        /// Lets the request veto the hide, then delegates to HideDialog or clears the current
        /// screen and restores the next queued one. With navigatingHome it may instead hide further
        /// queued screens recursively. It returns false when cancelled or when a nested hide fails.
        /// </summary>
        internal async Task<bool> HideView(ScreenRequest screenRequest, bool navigatingHome)
        {
            _logger.Info($"Hide requested for {screenRequest.Message.GetType().Name}");

            var args = new CancelEventArgs();
            // The cancel check comes before any state change, so a vetoed hide leaves Current, the
            // dialog and the queues untouched.
            await screenRequest.OnDisappearing(this, screenRequest.ViewModel, false, args);
            if (args.Cancel)
            {
                _logger.Warn("Hide request was cancelled");
                return false;
            }
            
            //Now see if it's in our dialogs
            try {

                if (screenRequest.Type == ScreenRequestType.Dialog)
                    return await HideDialog(screenRequest);

                //It's a view request first or second, so clear our Current value and start showing something else.
                Current = null;

                // Current is already null here, so CurrentScreen no longer reports this message
                // when the finally block checks it.
                await _presenter.HideView(screenRequest);
                // Pops the front request of the first non-empty priority, checked from Critical
                // down to Low.
                var next = GetNextMessage();
                if (next != null)
                {
                    if (navigatingHome)
                    {
                        //Only continue to get next message if this isn't the last view or view and home is on the stack
                        if (!HomeIsOnStack || ViewStackCount > 1)
                        {
                            _logger.Debug($"Auto hiding {next.Message?.GetViewModelType().Name} to navigate home");
                            // While more than the home entry remains, the popped request is hidden
                            // too instead of shown, and its own hide pops the next one in turn.
                            var success = await HideView(next, true).ConfigureAwait(false);
                            if (!success)
                            {
                                _logger.Error("Failed to hide all screens while navigating back to home screen");
                                return false; //This failed.  Stop navigating
                            }   
                        }

                        // Once the queues are down to the home entry, the last popped request is
                        // shown again. Example: with current X and only Y queued, popping Y leaves
                        // ViewStackCount at 0, the recursive hide is skipped, and Y is reshown, so
                        // NavigateHome's loop sees a count of 1 and stops.
                        if (HomeIsOnStack && (ViewStackCount == 0 || (ViewStackCount == 1 && CurrentScreen == null)))
                            await InternalShowView(next, true).ConfigureAwait(false);
                    }
                    else await InternalShowView(next, true).ConfigureAwait(false);

                }
                else
                {
                    //Close app?
                    _logger.Warn("No more views to display in view host");
                    // With nothing queued, the host cleans the ViewContext.CleanOnMain context.
                    ViewContextHub.CleanViewContext(this, ViewContext.CleanOnMain);
                }

                return true;
            }
            finally
            {
                // Runs on every exit, including a failed nested hide, so the cache entry is
                // dropped and the command refreshed even when false is returned.
                _views.Remove(screenRequest.Message);
                InvalidateCommands();

                //Did we not actually hide?
                if (CurrentScreen != screenRequest.Message)
                {
                    // ScreenChanged and OnDisappeared follow only if the message is no longer the
                    // visible one; OnDisappeared runs on a pool thread and is awaited.
                    RaiseScreenChanged();
                    await Task.Run(() => screenRequest.OnDisappeared(this)).ConfigureAwait(false);
                    _logger.Info($"{screenRequest.Message.GetType().Name} hidden");
                }
                else
                {
                    _logger.Warn($"{screenRequest.Message?.GetViewModelType().Name} did not hide when requested");
                    _logger.Error("Failed to hide screen");
                }
            }
        }

        /// <summary>
        /// Mirrors the screen path for dialogs. A request whose priority value is less than or
        /// equal to the visible dialog's replaces it, and the displaced dialog goes to the front of
        /// its queue. Otherwise the request is appended and nothing is presented. A live cached
        /// view marks the request as a reshow.
        /// </summary>
        private async Task ShowDialog(ScreenRequest request)
        {
            var viewModel = request.ViewModel;

            if (_currentDialog != null)
            {
                //Whatever is being requested can replace the dialog
                if (request.Message.Priority <= _currentDialog.Message.Priority)
                {
                    _dialogMessages[_currentDialog.Message.Priority].Insert(0, _currentDialog);
                    _logger.InfoFormatted("Replacing existing overlay {0}:{1} with {2}:{3}",
                        _currentDialog.Message.GetViewModelType(), _currentDialog.Message.GetHashCode(),
                        viewModel.GetType(), request.Message.GetHashCode());
                }
                else
                {
                    _logger.InfoFormatted("The current dialog {0} has a higher priority than {1}",
                        _currentDialog.ViewModel, viewModel);
                    _dialogMessages[request.Message.Priority].Add(request);
                    return;
                }
            }


            // As with screens, a missing entry or a collected view means building a new one, and
            // an existing weak reference is retargeted.
            if (!_views.TryGetValue(request.Message, out var reference) || !reference.TryGetTarget(out var view))
                view = null;

            if (view == null)
            {
                var viewType = _factory.GetViewType(viewModel);
                if (viewType == null)
                    throw new NullReferenceException(string.Format(
                        "Failed to find a view type for view model '{0}'.  Make sure type is registered or follows naming convention.",
                        viewModel));

                view = _factory.GetView(viewType);
                if (view == null)
                    throw new ArgumentNullException(nameof(viewModel),
                        $"Failed to find a view of type '{viewType}' for view model '{viewModel}'");

                if (reference != null)
                    reference.SetTarget(view);
                else
                    _views[request.Message] = new WeakReference<IView>(view);
            }
            else request.IsReshow = true;

            await _app.InvokeOnUIAsync(() =>
            {
                if (view.DataContext == null)
                    view.DataContext = viewModel;
            });

            object us = view;
            if (view is ViewWrapper wrapper)
                us = wrapper.View;
            await _presenter.ShowDialog(us, request);

            // _currentDialog is assigned only after the presenter has shown the dialog.
            _currentDialog = request;
        }

        private ScreenRequest GetNextMessage()
        {
            // Priorities are tried in this fixed order, whatever their numeric values; within a
            // priority the front of the list wins.
            return GetNextMessage(NotificationPriority.Critical) ??
                   GetNextMessage(NotificationPriority.Required) ??
                   GetNextMessage(NotificationPriority.High) ??
                   GetNextMessage(NotificationPriority.Medium) ??
                   GetNextMessage(NotificationPriority.Normal) ??
                   GetNextMessage(NotificationPriority.Low);
        }

        private ScreenRequest GetNextDialogMessage()
        {
            return GetNextDialogMessage(NotificationPriority.Critical) ??
                   GetNextDialogMessage(NotificationPriority.Required) ??
                   GetNextDialogMessage(NotificationPriority.High) ??
                   GetNextDialogMessage(NotificationPriority.Medium) ??
                   GetNextDialogMessage(NotificationPriority.Normal) ??
                   GetNextDialogMessage(NotificationPriority.Low);
        }

        /// <summary>
        /// Removes and returns the front request of one dialog queue, or null when it is empty.
        /// </summary>
        private ScreenRequest GetNextDialogMessage(NotificationPriority priority)
        {
            if (_dialogMessages[priority].Count > 0)
            {
                var result = _dialogMessages[priority][0];
                _dialogMessages[priority].RemoveAt(0);
                return result;
            }

            return null;
        }

        /// <summary>
        /// Removes and returns the front request of one screen queue, or null when it is empty.
        /// </summary>
        private ScreenRequest GetNextMessage(NotificationPriority priority)
        {
            if (_messages[priority].Count > 0)
            {
                var result = _messages[priority][0];
                _messages[priority].RemoveAt(0);
                return result;
            }

            return null;
        }

        /// <summary>
        /// Either hides the visible dialog, clearing it, hiding it in the presenter and promoting
        /// the next queued dialog, or withdraws a request still waiting in its priority's dialog
        /// queue. Returns false only when the request is neither visible nor found there.
        /// </summary>
        private async Task<bool> HideDialog(ScreenRequest screenRequest)
        {
            //It's dialog so if we are hiding our own dialog
            if (_currentDialog != null && _currentDialog.Message == screenRequest.Message)
            {
                _currentDialog = null;
                await _presenter.HideDialog(screenRequest);
                _views.Remove(screenRequest.Message);
                var next = GetNextDialogMessage();
                if (next != null)
                {
                    //If we are back navigating, we don't want to show random toasts
                    if (IsNavigatingHome)
                    {
                        _logger.Warn($"Returning home, so dialog {next.Message?.GetViewModelType().Name} will not be shown");
                        // While navigating home, the next dialog becomes _currentDialog without
                        // being presented, so CurrentScreen and NavigateBack see it even though it
                        // was never displayed.
                        _currentDialog = next;
                        return true;
                    }

                    await ShowDialog(next);
                }
            }
            else
            {
                //It could be a message we are hiding that is awaiting to be displayed
                if (!_dialogMessages[screenRequest.Message.Priority].Remove(screenRequest))
                {
                    // When the exact request object is not queued, the first queued request with
                    // the same message is removed instead, and the result is false if none
                    // matches. An empty queue means the hide is reported as not found.
                    if (_dialogMessages[screenRequest.Message.Priority].Count > 0)
                    {
                        var removeMe =
                            _dialogMessages[screenRequest.Message.Priority].FirstOrDefault(s =>
                                s.Message == screenRequest.Message);
                        _logger.Warn(
                            "Found matching screen request message that came via a different screen request");
                        _views.Remove(screenRequest.Message);
                        return _dialogMessages[screenRequest.Message.Priority].Remove(removeMe);
                    }

                    _logger.WarnFormatted(
                        "Received a hide message from {0}:{1}:{2} that wasn't found and isn't currently visible. {3} exist",
                        screenRequest.Message, screenRequest.Message.GetHashCode(),
                        screenRequest.Message.GetViewModelType().Name,
                        _messages[screenRequest.Message.Priority].Count);
                    return false;
                }

                _logger.Debug(
                $"Hiding dialog message {screenRequest.Message?.GetViewModelType().Name} that was in the back stack");
                _views.Remove(screenRequest.Message);
            }

            return true;
        }

        /// <summary>
        /// IsBackRequired on the visible message wins over everything, even a visible notification
        /// overlay. Otherwise the overlay blocks back navigation, and IsBackPrevented on either the
        /// dialog or the screen blocks it. With nothing shown it is false.
        /// </summary>
        public bool CanNavigateBack()
        {
            //Do we force back navigation to the current screen?
            if (CurrentScreen?.IsBackRequired == true) return true;

            if (IsNotificationVisible) return false;

            if (_currentDialog != null || Current != null)
            {
                if (_currentDialog != null && _currentDialog.Message.IsBackPrevented) return false;
                if (Current != null && Current.Message.IsBackPrevented) return false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Command entry point; it passes no args, so one is created only if a view model takes the
        /// back request.
        /// </summary>
        private Task NavigateBack()
        {
            return NavigateBack(null);
        }

        private AsyncCommand _navigateBackCommand;

        /// <summary>
        /// Targets the dialog, then the current screen, then pops a queued screen. Outside home
        /// mode, an IScreenViewModel that accepts back navigation is offered it first, and setting
        /// args Handled returns null without hiding anything. Otherwise the result is HideView's:
        /// true when hidden, false when cancelled or a nested hide failed.
        /// </summary>
        private async Task<bool?> NavigateBack(BackNavigationArgs args, bool navigatingHome = false)
        {
            //Grab the visible screen request 
            var screenRequest = _currentDialog ?? Current ?? GetNextMessage();

            // With no dialog, no current screen and an empty queue there is nothing to hide, so
            // false is returned.
            if (screenRequest == null)
            {
                //Nothing to navigate back to!  We just close
                _logger.Warn("Nothing to navigate back on. CLOSE APP?");
                return false;
            }

            if (!navigatingHome)
            {
                //Does it want to get backnavigation?
                var viewModel = screenRequest.ViewModel;
                if (viewModel is IScreenViewModel canHandleBackNavigation &&
                    canHandleBackNavigation.CanNavigateBack())
                {
                    if (args == null) args = new BackNavigationArgs();
                    await canHandleBackNavigation.OnNavigateBack(args);
                    if(args.Handled) 
                    {
                        _logger.DebugFormatted("Back navigation handled by {0}", canHandleBackNavigation);
                        return null;
                    }
                }
            }

            //Still going so we don't need to do anything.  Send along the "back home" command.
            var success = await HideView(screenRequest, navigatingHome);
            return success;
        }

        protected virtual void RaiseClosing()
        {
            Closing?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseScreenChanged()
        {
            ScreenChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
