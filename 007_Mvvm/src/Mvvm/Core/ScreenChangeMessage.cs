using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel;

namespace Mvvm.Core
{
    /// <summary>
    /// Base screen request. It tracks the show and hide lifecycle reported by the view host and
    /// forwards show and hide requests to ScreenChangerHub.
    /// </summary>
    public abstract class ScreenChangeMessage : IViewNavigationControl, Galsanex.Messaging.IScreenChangeMessage
    {
        private bool _isShowing;
        private IViewModel _viewModel;

        public abstract IViewModel GetViewModel();
        public abstract System.Type GetViewModelType();

        public AnimationType Animation { get; set; }
        public bool HasBeenHidden { get; private set; }
        public bool HasBeenShown { get; private set; }
        public bool IsHideRequested { get; private set; }
        public bool IsReshow { get; private set; }

        /// <summary>
        /// Is the screen shown
        /// </summary>
        public bool IsShowing
        {
            get => _isShowing;
            protected set
            {
                // IsShowingChanged is raised only on a real change. Setting the same value again
                // stays silent.
                if (_isShowing != value)
                {
                    _isShowing = value;
                    RaiseIsShowingChanged();
                }
                
                if (value)
                {
                    // HasBeenShown is latched on every true assignment and never reset here.
                    HasBeenShown = true;
                }
            }
        }

        public bool IsShowRequested { get; private set; }

        public bool NewInstance { get; set; }

        public NotificationPriority Priority { get; set; }
        public ScreenRequestType Type { get; set; }

        public ViewContext ViewContext { get; set; }
        IViewModel IViewNavigationControl.ViewModel
        {
            get => _viewModel;
            set
            {
                // Assigning the same instance again is ignored, so OnNavigationSetViewModel runs
                // once per distinct view model.
                if (ReferenceEquals(value, _viewModel)) return;
                _viewModel = value;
                OnNavigationSetViewModel(value);
            }
        }

        /// <summary>
        /// Create a screen request
        /// </summary>
        internal ScreenChangeMessage()
        {
            NewInstance = true;
            ViewContext = ViewContext.None;
        }

        /// <summary>
        /// Creates a screen request from a URI string link
        /// </summary>
        /// <param name="uri">URI link to deserialize query parameters</param>
        protected ScreenChangeMessage(Uri uri)
        {
            NewInstance = true;
            ViewContext = ViewContext.None;
            // Relative URIs and URIs without a query skip HandleQueryParameters entirely.
            if (uri.IsAbsoluteUri && !string.IsNullOrEmpty(uri.Query))
            {
                var queryCollection = HttpUtility.ParseQueryString(uri.Query);
                HandleQueryParameters(queryCollection);
            }
        }

        /// <summary>
        /// Raised when the screen is hidden
        /// </summary>
        public event EventHandler<AsyncEventArgs> Hidden;

        /// <inheritdoc />
        public bool IsBackPrevented { get; set; }

        /// <inheritdoc />
        public bool IsBackRequired { get; set; }

        /// <inheritdoc />
        public bool IsNavigationPrevented { get; set; }

        /// <summary>
        /// Raised when the screen should be refreshed by the UI
        /// </summary>
        public event EventHandler Invalidate;

        /// <summary>
        /// Raise when the <see cref="IsShowing"/> changed
        /// </summary>
        /// <remarks>This event is useful for the UI stuff, like look into the visual tree, etc...</remarks>
        public event EventHandler<EventArgs> IsShowingChanged;

        /// <summary>
        /// Raise the <see cref="Invalidate"/> event
        /// </summary>
        public virtual void RaiseInvalidate() => Invalidate?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Raised when the screen is shown
        /// </summary>
        public event EventHandler<AsyncEventArgs> Showing;

        /// <summary>
        /// Get all query parameters for the screen change message
        /// </summary>
        /// <returns>Query params collections</returns>
        public NameValueCollection GetQueryParameters()
        {
            var result = new NameValueCollection();
            AddQueryParameters(result);
            return result;
        }

        Task IViewNavigationControl.OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model is stored before the virtual OnAppearing runs, so overrides already
            // see it through the interface.
            IViewNavigationControl control = this;
            control.ViewModel = viewModel;
            return OnAppearing(viewHost, viewModel, isReshow);
        }

        Task IViewNavigationControl.OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs) =>
            OnDisappearing(viewHost, viewModel, IsReshow, cancelEventArgs);

        Task IViewNavigationControl.OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow) =>
            OnAppeared(viewHost, viewModel, isReshow);

        Task IViewNavigationControl.OnDisappeared(IViewNavigation viewHost) => OnDisappeared(viewHost);

        protected internal virtual async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            try
            {
                IsReshow = isReshow;
                IsShowing = true; // Set before raising Showing so other events can test .IsShowing
                await RaiseShowing().ConfigureAwait(false);
            }
            finally
            {
                // Cleared in finally, so a throwing Showing handler does not leave the message
                // stuck as requested and blocking Show.
                IsShowRequested = false;
            }
        }

        protected internal virtual Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            IsReshow = isReshow;
            IsShowRequested = true;
            return Task.CompletedTask;
        }

        protected internal virtual async Task OnDisappeared(IViewNavigation viewHost)
        {
            try
            {
                // HasBeenHidden is set before IsShowing changes, so IsShowingChanged handlers
                // already see it.
                HasBeenHidden = true;
                IsShowing = false; // Set before raising Hidden so other events can test .IsShowing
                await RaiseHidden().ConfigureAwait(false);
            }
            finally
            {
                // Both request flags are reset after hiding, so a later Show or Hide is not
                // skipped.
                IsHideRequested = false;
                IsShowRequested = false;
            }
        }

        /// <summary>
        /// Raise the <see cref="Hidden"/> event
        /// </summary>
        protected Task RaiseHidden() => Hidden.InvokeAsync(this, new AsyncEventArgs());

        /// <summary>
        /// Raise the <see cref="IsShowingChanged"/> event
        /// </summary>
        protected virtual void RaiseIsShowingChanged() => IsShowingChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Raise the <see cref="Showing"/> event
        /// </summary>
        protected Task RaiseShowing() => Showing.InvokeAsync(this, new AsyncEventArgs());

        public async Task Show()
        {
            // Show is skipped while a show is pending or the screen is already up. Hide has no
            // such check on IsShowing.
            if (IsShowRequested || IsShowing)
                return;

            IsShowRequested = true;
            // Clearing this lets a Hide issued after this Show go through instead of being dropped
            // by the guard in Hide.
            IsHideRequested = false;
            await ShowScreen().ConfigureAwait(false);
        }

        public async Task Hide()
        {
            // Only a pending hide suppresses the request. Hide is still sent for a screen that is
            // not showing.
            if(IsHideRequested)
                return;
            
            IsHideRequested = true;
            await HideScreen().ConfigureAwait(false);
        }

        protected internal virtual Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            // Marks the hide as pending as soon as the host starts removing the screen, so Hide
            // calls made meanwhile are skipped.
            IsHideRequested = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Add query parameters for the request from URI decomposition, must be used with the another constructor overload
        /// </summary>
        /// <param name="nameValueCollection"></param>
        protected virtual void AddQueryParameters(NameValueCollection nameValueCollection)
        {
        }

        /// <summary>
        /// Handle the given query parameters
        /// </summary>
        /// <param name="nameValueCollection">URI query decomposition</param>
        protected virtual void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
        }

        protected virtual Task HideScreen() => ScreenChangerHub.SendHideScreenRequest(this);

        protected virtual void OnNavigationSetViewModel(IViewModel value)
        {
        }

        /// <summary>
        /// A null view model is allowed. The host can supply one later through OnAppearing.
        /// </summary>
        public static async Task<ScreenChangeMessage<T>> Show<T>(ViewContext context, T viewModel = default)
            where T : ViewModelBase, IScreenViewModel
        {
            var msg = new ScreenChangeMessage<T>(viewModel, context);
            await msg.Show().ConfigureAwait(false);
            return msg;
        }

        protected virtual Task ShowScreen() => ScreenChangerHub.SendShowScreenRequest(this);
    }
}
