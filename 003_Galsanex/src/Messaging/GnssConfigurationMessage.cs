/*
 * Routes a named screen request to the GNSS configuration view model, carrying URL query
 * parameters and passing screen lifecycle events on to it. Incoming parameters are URL-decoded and
 * applied at once, and they are also kept until the next appearance, so the view model receives
 * them after the base appearing logic has run. Each lifecycle handler calls the base handler and
 * the view model in a fixed order. The view model can stop the screen from being left by
 * cancelling the disappearing event.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel;

namespace Galsanex.Messaging
{
    [ScreenMessage]
    public class GnssConfigurationMessage : ScreenChangeMessage<GnssConfigurationViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Holds decoded parameters waiting for the next OnAppearing, and is null when nothing is
        /// pending.
        /// </summary>
        private NameValueCollection _query;
        public string RouteName { get; } = "GnssConfiguration";

        //Called by msg catalog
        public GnssConfigurationMessage() : base(ViewContext.CleanOnMain)
        {
            Type = ScreenRequestType.Shared;
            NewInstance = false;
        }

        private GnssConfigurationMessage(System.Uri uri) : base(uri)
        {
        }

        public static GnssConfigurationMessage Create(System.Uri uri) => new GnssConfigurationMessage(uri);

        public void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, string> parameters)
        {
            var nameValues = new NameValueCollection();
            foreach (var pair in parameters)
            {
                // Only values are decoded and keys stay as given: "north%20east" becomes "north
                // east", and a '+' also becomes a space.
                nameValues.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
            }

            _query = nameValues;
            // The parameters are applied now and also kept in _query, so a view model that already
            // exists may receive them twice.
            HandleQueryParameters(nameValues);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }

            // Cleared after use so that a later reshow does not apply the same parameters again.
            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // Runs in the reverse order of OnAppearing, with the view model first and the base
            // handler after it.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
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

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // If the view model cancels, the method returns here and the base disappearing
                // handler is not run.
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
