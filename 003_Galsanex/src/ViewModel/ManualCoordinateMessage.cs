/*
 * Screen-change message for the manual coordinate view model, built in code from a default point
 * or through Create from a route URI. Route query values arrive as a dictionary, are URL-decoded
 * into a collection, handled at once and also kept for the next OnAppearing. There the kept query
 * is passed to the view model once and then dropped. Each lifecycle override forwards to the view
 * model in a set order around the base call, and a view model that cancels disappearing stops the
 * base handler from running.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{

    [ScreenMessage]
    public class ManualCoordinateMessage : ScreenChangeMessage<ManualCoordinateViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Query waiting for the next OnAppearing; null when none is pending.
        /// </summary>
        private NameValueCollection _query;

        public string RouteName { get; } = "ManualCoordinate";

        public ManualCoordinateMessage(Point3D defaultPoint) : base(ViewContext.None)
        {
            DefaultPoint = defaultPoint;
            // Messages made from a URI skip this constructor, so they leave Type as the base
            // constructor sets it.
            Type = ScreenRequestType.Update;
        }

        public Point3D DefaultPoint { get; }

        public Point3D ResultCoordinate { get; set; }

        private ManualCoordinateMessage(System.Uri uri) : base(uri) { }

        public static ManualCoordinateMessage Create(System.Uri uri)
            => new ManualCoordinateMessage(uri);

        public void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, string> parameters)
        {
            var collection = new System.Collections.Specialized.NameValueCollection();
            foreach (var kvp in parameters)
            {
                // Each value is decoded, so "1.5%2C2" is stored as "1.5,2".
                collection.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
            }
            _query = collection;
            // This call reaches the view model only if it already exists; the kept copy makes sure
            // it gets the query when the screen appears.
            HandleQueryParameters(collection);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
            {
                ViewModel!.HandleQueryParameters(_query);
            }
            // Clearing means a reshow without new attributes does not replay the old query.
            _query = null;
            // Runs after the query is applied, so the view model's appearing logic sees those
            // values.
            await ViewModel!.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The order is the reverse of appearing: the view model runs before the base.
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

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // When the view model cancels, this returns before the base handler.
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
            // The null check covers calls that come before the view model exists.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
