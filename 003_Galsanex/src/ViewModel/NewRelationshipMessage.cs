/*
 * Describes a navigation request to the NewRelationship screen, built in code from a left record
 * type and an optional right one, or from a route URI and its query parameters. Query values are
 * URL-decoded and kept, then handed to the view model when the screen appears, because it may not
 * exist when they arrive. Each lifecycle callback also calls the view model. The relationship
 * type, right side, trait and new-type flag are settable, so results can be read back from the
 * message.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class NewRelationshipMessage : ScreenChangeMessage<NewRelationshipViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "NewRelationship";

        /// <summary>
        /// Requests built in code use ViewContext.None and always navigate; RightSide may stay null
        /// until it is set.
        /// </summary>
        public NewRelationshipMessage(RecordType leftSide, RecordType rightSide = null) : base(ViewContext.None)
        {
            LeftSide = leftSide;
            RightSide = rightSide;
            Type = ScreenRequestType.Navigate;
        }

        public RecordType LeftSide { get; }

        public RelationshipType? SelectedRelationshipType { get; set; }

        public RecordType RightSide { get; set; }

        public RecordTypeTrait RelationshipFieldResult { get; set; }

        public bool IsNewRecordType { get; set; }

        private NameValueCollection _query = null;

        /// <summary>
        /// Used by Create for route requests; LeftSide then stays null, since only the other
        /// constructor sets it.
        /// </summary>
        private NewRelationshipMessage(Uri uri) : base(uri) { }

        public static NewRelationshipMessage Create(Uri uri) => new NewRelationshipMessage(uri);

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            NameValueCollection nameValueCollection = new NameValueCollection();
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                // Each value is URL-decoded, so "a%20b" is stored as "a b".
                nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }
            // Stored before handling because HandleQueryParameters does nothing for the view model
            // while ViewModel is null; OnAppearing hands these values to it later.
            _query = nameValueCollection;
            HandleQueryParameters(nameValueCollection);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query is not null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            // Cleared so a reshow does not apply the same query again.
            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model runs before the base here, while OnAppearing runs the base first.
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
                // A cancel set by the view model skips the base handler, so the screen does not
                // leave.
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
