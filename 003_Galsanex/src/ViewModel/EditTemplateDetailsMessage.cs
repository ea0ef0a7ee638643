/*
 * Requests the template-details screen and passes its lifecycle events on to the paired
 * EditTemplateDetailsViewModel. Built in code, the message carries the template to edit and a flag
 * that tells an edit from a new template, and it replaces the current screen. Built from a route
 * URI through Create, it carries no template, and its query arrives through ApplyQueryAttributes.
 * The query values are URL-decoded and kept in _query until the screen appears, then handed to the
 * view model once and cleared. On appearing the base handler runs first; in the other three
 * handlers the view model runs first. When disappearing, the view model can set Cancel, and then
 * the base handler is skipped.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class EditTemplateDetailsMessage : ScreenChangeMessage<EditTemplateDetailsViewModel>, IRoutableScreenRequest
    {
        #region Private data

        /// <summary>
        /// Decoded route query, held from ApplyQueryAttributes until the next OnAppearing, when a
        /// view model is sure to exist. It is null once delivered.
        /// </summary>
        NameValueCollection _query;

        #endregion Private data

        #region Construction

        /// <summary>
        /// Route name this request reports through IRoutableScreenRequest.
        /// </summary>
        public string RouteName { get; } = "EditTemplateDetails";

        public EditTemplateDetailsMessage(ProjectTemplate template, bool isEdit = true) : base(ViewContext.None)
        {
            Template = template;
            IsEdit = isEdit;
            // Only the code-built message sets ScreenRequestType.Replace; the URI-built one keeps
            // the base default.
            this.Type = ScreenRequestType.Replace;
        }

        #region Screen data properties

        public ProjectTemplate Template { get; }

        public bool IsEdit { get; }

        /// <summary>
        /// The view model's Close sets this to true, and OnAppeared resets it to false on every
        /// appearance. After the screen hides, a true value marks a dismissal, and false marks an
        /// exit through SelectOk.
        /// </summary>
        public bool Cancelled { get; set; }

        #endregion Screen data properties

        #endregion Construction

        #region IRoutableScreenRequest

        /// <summary>
        /// Used for routed navigation; Template stays null on this path, and the view model closes
        /// the screen as cancelled.
        /// </summary>
        private EditTemplateDetailsMessage(Uri uri) : base(uri) { }

        /// <summary>
        /// Creates a <see cref="EditTemplateDetailsMessage"/> populated with data provided in the specified <paramref name="uri"/>
        /// </summary>
        /// <param name="uri">The URI containing the navigation details for the request.</param>
        /// <returns>The populated <see cref="EditTemplateDetailsMessage"/>.</returns>
        public static EditTemplateDetailsMessage Create(Uri uri)
        {
            return new EditTemplateDetailsMessage(uri);
        }

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            NameValueCollection query = new NameValueCollection();
            foreach (var parameter in parameters)
            {
                // Each value is URL-decoded before it is stored, so "My%20Template" becomes "My
                // Template".
                query.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }

            _query = query;

            // The query is also forwarded now, but it only reaches the view model if one is
            // already attached. The stored copy covers the case where none is.
            HandleQueryParameters(query);
        }

        #endregion IRoutableScreenRequest

        #region ScreenChangeMessage

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            if (_query is not null)
                ViewModel.HandleQueryParameters(_query);

            // Cleared so that a reshow does not apply the same query again.
            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await ViewModel.OnAppeared(this).ConfigureAwait(false);

            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel is not null)
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel is not null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

                // When the view model sets Cancel, the screen stays and the base disappearing
                // logic does not run.
                if (cancelEventArgs.Cancel) return;
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);

            ViewModel?.HandleQueryParameters(nameValueCollection);
        }

        #endregion ScreenChangeMessage
    }
}
