/*
 * Carries a request to open the NewRecordType screen and relays the screen's lifecycle events to
 * its view model. Route query parameters arrive through ApplyQueryAttributes, are URL-decoded, and
 * are kept in _query until the view appears. At that point they are handed to the view model. Each
 * lifecycle override awaits both the base handler and the matching view model handler, and the
 * view model can veto leaving the screen.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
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
    public class NewRecordTypeMessage : ScreenChangeMessage<NewRecordTypeViewModel>, IRoutableScreenRequest
    {
        /// <remarks>Holds query parameters between when the screen request is opened and when the view is opened</remarks>
        private NameValueCollection _query;

        public string RouteName { get; } = "NewRecordType";

        public NewRecordTypeMessage() : base(ViewContext.None)
        {
            Type = ScreenRequestType.Opened;
        }

        public string GroupParentId { get; set; }

        public RecordType Result { get; set; }

        /// <summary>
        /// Edit mode depends only on whether a record type to edit was supplied; null means a new
        /// record type is being created.
        /// </summary>
        public bool IsEdit => RecordTypeToEdit != null;

        public RecordType RecordTypeToEdit { get; set; }

        public RecordType SubSectionParent { get; set; }

        private NewRecordTypeMessage(Uri uri) :    
            base(uri)
        { }

        public static NewRecordTypeMessage Create(Uri uri)
        {
            return new NewRecordTypeMessage(uri);
        }

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            NameValueCollection query = [];

            foreach (var kvp in parameters)
            {
                // Values are URL-decoded before they are stored, so "a%20b" reaches the view model
                // as "a b"; keys are stored as given.
                query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
            }

            _query = query;

            // The view model may not exist yet at this point; the null-conditional call then skips
            // it, and the copy in _query is delivered later in OnAppearing.
            HandleQueryParameters(query);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            if (_query != null) 
            {
                ViewModel.HandleQueryParameters(_query);
            }

            // Clearing the query after delivery means a later reshow does not replay the same
            // parameters.
            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model is notified before the base handler here, the reverse of the order in
            // OnAppearing.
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

                // When the view model sets Cancel, the base handler is skipped, so the screen
                // stays open.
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
