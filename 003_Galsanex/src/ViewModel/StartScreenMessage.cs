using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using Mvvm.Core;
using Galsanex.ViewModel;

namespace Galsanex.ViewModel.Workspaces
{
    /// <summary>Screen message that shows the <see cref="StartScreenViewModel"/>.</summary>
    [RouteHost]
    [ScreenMessage]
    public class StartScreenMessage : ScreenChangeMessage<StartScreenViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Query from routing, held until the view model exists and handed to it once on appearing.
        /// </summary>
        private NameValueCollection? _query;

        /// <summary>
        /// Route name used to reach this screen by URI.
        /// </summary>
        public string RouteName { get; } = "StartScreen";

        /// <summary>
        /// Shows the start screen, the app's main screen when no project is open.
        /// </summary>
        public StartScreenMessage()
            : base(ViewContext.Application)
        {
        }

        private StartScreenMessage(Uri uri)
            : base(uri)
        {
        }

        /// <summary>
        /// Create the screen message from a uri.
        /// </summary>
        public static StartScreenMessage Create(Uri uri)
        {
            return new StartScreenMessage(uri);
        }

        /// <summary>
        /// Values are URL-decoded and kept until the view model exists at OnAppearing; they are
        /// also handled right away in case it already does.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var nameValueCollection = new NameValueCollection();

            foreach (var parameter in parameters)
            {
                nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }

            _query = nameValueCollection;

            HandleQueryParameters(nameValueCollection);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // The stored query is applied once and then cleared, so a reshow does not re-apply it.
            if (_query != null)
            {
                ViewModel!.HandleQueryParameters(_query);
            }
            _query = null;

            await ViewModel!.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await ViewModel!.OnAppeared(this).ConfigureAwait(false);

            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

                // The view model can cancel the close; the base release then never runs.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);

            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
