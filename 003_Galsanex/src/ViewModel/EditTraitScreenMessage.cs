/*
 * Requests the trait-editing screen for a single record type trait and passes the screen's
 * lifecycle events on to EditTraitScreenViewModel. Built in code, the message carries the trait;
 * built from a route URI through Create, it carries none, and its query arrives through
 * ApplyQueryAttributes. The decoded query values wait in _query until the screen appears, are
 * given to the view model once, and are then dropped. The view model runs before the base handler
 * in every case except appearing, and it can veto disappearing by setting Cancel.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using Galsanex.Model;
using DorneBex.Core;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class EditTraitScreenMessage : ScreenChangeMessage<EditTraitScreenViewModel>, IRoutableScreenRequest
    {
        #region Private Data

        /// <summary>
        /// Holds the decoded query until OnAppearing can give it to a view model. It is null after
        /// that.
        /// </summary>
        NameValueCollection _query;

        #endregion Private Data

        #region Construction

        public string RouteName { get; } = "EditTraitScreen";

        /// <summary>
        /// Unlike EditTemplateDetailsMessage, this constructor does not set the request type, so
        /// the base default applies.
        /// </summary>
        public EditTraitScreenMessage(RecordTypeTrait recordTypeTrait) : base(ViewContext.None)
        {
            this.RecordTypeTrait = recordTypeTrait;
        }

        #endregion Construction

        #region Screen Data Properties

        /// <summary>
        /// The record type trait.
        /// </summary>
        public RecordTypeTrait RecordTypeTrait { get; }

        #endregion Screen Data Properties

        #region IRoutableScreenRequest

        /// <summary>
        /// On the URI path, RecordTypeTrait stays null.
        /// </summary>
        private EditTraitScreenMessage(Uri uri) : base(uri)
        {
        }

        /// <summary>
        /// Creates a <see cref="EditTraitScreenMessage"/> populated with data provided in the specified <paramref name="uri"/>
        /// </summary>
        /// <param name="uri">The URI containing the navigation details for the request.</param>
        /// <returns>The populated <see cref="EditTraitScreenMessage"/>.</returns>
        public static EditTraitScreenMessage Create(Uri uri)
        {
            return new EditTraitScreenMessage(uri);
        }

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            NameValueCollection query = new NameValueCollection();
            foreach (var parameter in parameters)
            {
                // Values are URL-decoded before they are stored, so "a%26b" becomes "a&b".
                query.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }

            _query = query;

            // The query is applied immediately as well, but it reaches the view model only if one
            // is already attached.
            HandleQueryParameters(query);
        }

        #endregion IRoutableScreenRequest

        #region ScreenChangeMessage

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            if (_query is not null)
                ViewModel.HandleQueryParameters(_query);

            // Dropped after delivery so that a reshow does not hand over the same query again.
            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await ViewModel.OnAppeared(this).ConfigureAwait(false);

            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // Null-checked here and in OnDisappearing, unlike in the appearing handlers.
            if (ViewModel is not null)
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel is not null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

                // When the view model sets Cancel, the screen stays and the base handler is
                // skipped.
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
