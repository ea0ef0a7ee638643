using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Gis;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Opens a fresh instance of a <see cref="NavigateViewModel"/>
    /// </summary>
    [ScreenMessage]
    public class NavigateMessage : ScreenChangeMessage<NavigateViewModel>, IRoutableScreenRequest
    {
        private NameValueCollection _query;

        /// <summary>
        /// The route name for this message
        /// </summary>
        public string RouteName { get; } = "Navigate";

        /// <summary>
        /// Creates a new instance of <see cref="NavigateMessage"/>
        /// </summary>
        public NavigateMessage(IGeometry geometry, string title) : base(ViewContext.None)
        {
            Geometry = geometry;
            Title = title;
            // Navigation is prevented on messages built from geometry.
            IsNavigationPrevented = true;
        }

        /// <summary>
        /// Set to override the default color of the track.
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        /// The geometry to navigate to/along
        /// </summary>
        public IGeometry Geometry { get; }

        /// <summary>
        /// Set to override the default icon of the track.
        /// </summary>
        public AppIcon? Icon { get; set; }

        /// <summary>
        /// The title of the message. Used for the MessagePage's title.
        /// </summary>
        public string Title { get; }
        
        /// <summary>
        /// A URI-built message has no geometry or title; those come from query parameters and the
        /// view model.
        /// </summary>
        private NavigateMessage(Uri uri) : base(uri)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="NavigateMessage"/> based on a URI.
        /// </summary>
        public static NavigateMessage Create(Uri uri) => new NavigateMessage(uri);

        /// <summary>
        /// Applies the query attributes to the message
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            NameValueCollection nvc = new NameValueCollection();
            foreach(var pair in parameters)
            {
                // Values are URL-decoded once here. Add appends, so a key that repeats keeps all
                // of its values.
                nvc.Add(pair.Key, System.Net.WebUtility.UrlDecode(pair.Value));
            }
            // The query is kept so it can be replayed to the view model in OnAppearing, in case
            // the view model is not created yet.
            _query = nvc;
            HandleQueryParameters(nvc);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            // The stored query is applied at most once and then cleared, so a reshow does not
            // reapply stale parameters.
            if (_query != null)
                ViewModel.HandleQueryParameters(_query);
            _query = null;
            // Query parameters are applied before the view model's appearing logic runs, so it
            // sees them.
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model is told before the base class, which is the reverse of the order used
            // in OnAppearing.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                // If the view model sets Cancel, the base disappearing step is skipped.
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                if (cancelEventArgs.Cancel)
                    return;
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }
        
        /// <inheritdoc />
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            // The view model may still be null here; in that case the stored copy in _query covers
            // it.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
