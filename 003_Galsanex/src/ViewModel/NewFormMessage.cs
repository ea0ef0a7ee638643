/*
 * Screen-change message that opens the new-form screen, either built in code or created from a
 * routed URI with query parameters. Parameters are URL-decoded, handled at once and also kept
 * until the screen appears, so the view model receives them even if it did not exist when they
 * arrived. Each lifecycle hook forwards to the view model: after the base call when appearing,
 * before it when disappearing.
 */
using Mvvm.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;
using Galsanex.Storage.Model;

namespace Galsanex.ViewModel
{
    public class NewFormMessage : ScreenChangeMessage<NewFormViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Holds decoded parameters from ApplyQueryAttributes until the next OnAppearing replays
        /// them and clears the field.
        /// </summary>
        private NameValueCollection _query;

        public string RouteName { get; } = "NewForm";

        /// <summary>
        /// Construction from code always requests an Add screen on the CleanOnMain context; the URI
        /// constructor leaves this to the base.
        /// </summary>
        public NewFormMessage() : base(ViewContext.CleanOnMain)
        {
            Type = ScreenRequestType.Add;
        }

        public string GroupParentId { get; set; }
        public RecordType Result { get; set; }
        /// <summary>
        /// Edit mode is implied by a record type to edit being set; there is no separate flag.
        /// </summary>
        public bool IsEdit => RecordTypeToEdit != null;
        public RecordType RecordTypeToEdit { get; set; }
        public RecordType SubSectionParent { get; set; }

        private NewFormMessage(Uri uri) : base(uri)
        {
        }

        public static NewFormMessage Create(Uri uri)
        {
            return new NewFormMessage(uri);
        }

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var collection = new NameValueCollection();
            foreach (var param in parameters)
            {
                // Each value is URL-decoded, so "a%20b" is stored as "a b".
                collection.Add(param.Key, WebUtility.UrlDecode(param.Value));
            }
            _query = collection;
            // Handled at once as well; here the view model may still be null, which
            // HandleQueryParameters tolerates.
            HandleQueryParameters(collection);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
            {
                // Replayed after the base has appeared, then cleared so a reshow does not apply
                // the same parameters again.
                ViewModel.HandleQueryParameters(_query);
            }

            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow,
            CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // A view model that sets Cancel stops the base OnDisappearing from running, so it
                // can veto leaving the screen.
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
