/*
 * Carries a search view model, a title and an optional relationship to a dialog screen, and passes
 * the navigation host's lifecycle calls on to the SearchDialogViewModel it opens. Routed
 * navigation builds it through Create from a URI and then feeds it query parameters through
 * ApplyQueryAttributes. Those parameters are URL-decoded and passed on at once, then kept until
 * the next appearing so a view model attached later still receives them. Create-new requests go
 * first to event subscribers, then to the optional callback given at construction. Selection
 * clicks are forwarded to the view model, which holds them until confirmation.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using Serilog;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class SearchDialogMessage : ScreenChangeMessage<SearchDialogViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Public constructor used when code opens the dialog directly. It always shows as a
        /// sliding dialog, and create-new is offered only when a callback is passed, not when
        /// handlers merely subscribe to CreateNewRequested.
        /// </summary>
        public SearchDialogMessage(
            SearchViewModel viewModel, string title,
            Func<SearchDialogMessage, Task>? createNewFunc = null,
            Trait? targetRelationship = null) : base(ViewContext.None)
        {
            SearchViewModel = viewModel;
            Title = title;
            TargetRelationship = targetRelationship;

            Type = ScreenRequestType.Dialog;
            Animation = AnimationType.SlideInAndOut;
            AllowCreatingNew = createNewFunc != null;
            _createNewFunc = createNewFunc;
        }

        public SearchViewModel SearchViewModel { get; }
        public string Title { get; }
        public Trait? TargetRelationship { get; }
        public bool AllowCreatingNew { get; }

        public event EventHandler<HandledAsyncEventArgs>? CreateNewRequested;

        /// <summary>
        /// Subscribers run first and can stop further handling by marking the arguments handled;
        /// otherwise the stored callback runs through HandleAsync. The final hide check looks only
        /// at whether there are no subscribers and whether the dialog is already hidden or hiding,
        /// not at args.Handled. So with no subscribers the dialog is hidden even after the callback
        /// has run, unless the callback hid it itself.
        /// </summary>
        protected internal virtual async Task NotifyCreateNewRequested(HandledAsyncEventArgs args)
        {
            await this.CreateNewRequested.InvokeAsync(this, args);
            if (args.Handled) return;
            
            if (_createNewFunc != null)
            {
                await args.HandleAsync(async () => await _createNewFunc(this));
            }

            // If no-one has handled the create new request, assume the dialog just got in the way and hide it.
            if (this.CreateNewRequested == null && !IsHideRequested && !HasBeenHidden)
            {
                this.ViewModel?.Logger.LogWarning("Nothing handled the create new request from the search dialog");
                await Hide();
            }
        }

        private readonly Func<SearchDialogMessage, Task>? _createNewFunc;

        public string RouteName { get; } = "SearchDialog";

        /// <summary>
        /// Needs a view model to be attached. The result comes straight from UpdateSelectedItem,
        /// and the commit function is stored there until OK is pressed.
        /// </summary>
        public Task<bool> HandleSearchResultSelection(RecordViewModel result,
            Func<RecordViewModel, Task> addLinkFunc)
        {
            return ViewModel.UpdateSelectedItem(result, addLinkFunc);
        }

        #region IScreenRequest

        /// <summary>
        /// Only reachable through Create. This path leaves SearchViewModel, Title and
        /// TargetRelationship unset and AllowCreatingNew false, because those are assigned only in
        /// the public constructor.
        /// </summary>
        private SearchDialogMessage(Uri uri) : base(uri)
        { }

        public static SearchDialogMessage Create(Uri uri)
        {
            return new SearchDialogMessage(uri);
        }
        #endregion

        #region IRoutableScreenRequest
        /// <summary>
        /// Query parameters held between ApplyQueryAttributes and the next OnAppearing; null means
        /// nothing is pending.
        /// </summary>
        private System.Collections.Specialized.NameValueCollection? _query = null;

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new System.Collections.Specialized.NameValueCollection();

            foreach (var parameter in parameters)
            {
                // Values are URL-decoded, so "a%20b" or "a+b" becomes "a b"; keys are used as
                // given.
                query.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value));
            }

            _query = query;
            HandleQueryParameters(query);
        }

        /// <summary>
        /// The stored query is replayed after the base appearing step and then cleared. It
        /// therefore reaches the view model once, even if it was applied before the view model
        /// existed. The view model's own appearing hook runs last, after the query.
        /// </summary>
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
                this.ViewModel.HandleQueryParameters(_query);
            _query = null;
            await this.ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        /// <summary>
        /// The view model is told first, then the base class.
        /// </summary>
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await this.ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (this.ViewModel != null)
                await this.ViewModel.OnDisappeared(this).ConfigureAwait(false);
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <summary>
        /// The view model can veto disappearing by setting Cancel, in which case the base step is
        /// skipped entirely.
        /// </summary>
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (this.ViewModel != null)
            {
                await this.ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                if (cancelEventArgs.Cancel)
                    return;
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
                return;
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            this.ViewModel?.HandleQueryParameters(nameValueCollection);
        }

        #endregion

    }
}
