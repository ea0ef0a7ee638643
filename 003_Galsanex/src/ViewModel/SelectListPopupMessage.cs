/*
 * Opens the select-list popup as a dialog and relays view lifecycle events to its
 * SelectListPopupViewModel. A message built from a field carries that field. A message built from
 * a URI carries no field; its query values are URL-decoded and held until the popup appears. On
 * appearing, the base runs first, then the query is applied, then the view model runs. On appeared
 * the order is reversed, and on disappearing the view model can cancel before the base runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel
{
    /// <summary> Message to request to show the Select List Popup screen </summary>
    [ScreenMessage]
    public class SelectListPopupMessage : ScreenChangeMessage<SelectListPopupViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// This holds the decoded query until OnAppearing passes it to the view model. It is
        /// cleared afterwards so a reshow does not apply it again.
        /// </summary>
        private NameValueCollection _query;
        public string RouteName { get; } = "SelectListPopup";

        /// <summary> Initializes a new instance of a <see cref="SelectListPopupMessage"/> class. </summary>
        /// <param name="selectedField">The selected field.</param>
        public SelectListPopupMessage(ISelectableListTraitData selectedField) : base(ViewContext.None)
        {
            SelectedField = selectedField;
            IsNavigationPrevented = true;
            Type = ScreenRequestType.Dialog;
        }

        /// <summary> Gets the field to select from. </summary>
        public ISelectableListTraitData SelectedField { get; }

        /// <summary>
        /// Messages built this way leave SelectedField null.
        /// </summary>
        private SelectListPopupMessage(Uri uri) : base(uri) { }

        /// <summary> Gets an instance of this message from the specified URI. </summary>
        public static SelectListPopupMessage Create(Uri uri)
        {
            return new SelectListPopupMessage(uri);
        }

        /// <summary> Applies parameters to this request. </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var q = new NameValueCollection();
            foreach (var keyValuePair in parameters)
            {
                // For example, a value of "a%20b" is stored as "a b". Repeated keys are appended
                // to the same name rather than replacing it.
                q.Add(keyValuePair.Key, WebUtility.UrlDecode(keyValuePair.Value));
            }
            _query = q;
            
            // The view model may not exist yet at this point, which is why _query is also kept for
            // OnAppearing.
            HandleQueryParameters(q);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // Applying the query here means the view model's own OnAppearing already sees the
            // parameters.
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model is notified before the base here, which is the reverse of the
            // appearing order.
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
                // If the view model sets Cancel, the base disappearing logic is skipped.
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
