/*
 * Requests a modal screen for third-party notices under the route name ThirdPartyNotices. The
 * public constructor takes no arguments. A message built from a route URI receives its parameters
 * through ApplyQueryAttributes, which URL-decodes them and passes them to the base and to any
 * existing view model. It also keeps them until OnAppearing hands them to the view model once. The
 * lifecycle overrides pair each base call with the matching view model call and let the view model
 * cancel leaving.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using Galsanex.ViewModel;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class ThirdPartyNoticesMessage : ScreenChangeMessage<ThirdPartyNoticesViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "ThirdPartyNotices";

        public ThirdPartyNoticesMessage()
            : base(ViewContext.None)
        {
            Type = ScreenRequestType.Modal;
        }

        /// <summary>
        /// Held from ApplyQueryAttributes until the next OnAppearing, then cleared so a reshow does
        /// not apply it again.
        /// </summary>
        private NameValueCollection _query;

        private ThirdPartyNoticesMessage(Uri uri)
            : base(uri) { }

        public static ThirdPartyNoticesMessage Create(Uri uri) => new ThirdPartyNoticesMessage(uri);

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var queryCollection = new NameValueCollection();
            foreach (var param in parameters)
            {
                // Decoding happens once here, so "%26" reaches the view model as "&". Repeated
                // keys keep every value.
                queryCollection.Add(param.Key, WebUtility.UrlDecode(param.Value));
            }

            _query = queryCollection;
            HandleQueryParameters(queryCollection);
        }

        /// <summary>
        /// The base runs first, then the stored query is applied, then the view model's own
        /// appearing handler runs. ViewModel is used here without a null check, so it must exist by
        /// this point.
        /// </summary>
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }

            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            // The view model handler runs before the base, the reverse of OnAppearing.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null) await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <summary>
        /// If the view model sets Cancel, the base disappearing handler is skipped.
        /// </summary>
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                if (cancelEventArgs.Cancel)
                    return;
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
