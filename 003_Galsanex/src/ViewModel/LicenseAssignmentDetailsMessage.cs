/*
 * Screen request that opens the license assignment details view modally, or builds one from a
 * route URI. Query parameters from navigation are URL-decoded, handled at once and stored, and the
 * stored set is replayed into the view model on the next appearance. The lifecycle overrides call
 * the view model and the base class in a set order. On appearing the base goes first, on appeared
 * the view model goes first, and on both disappearing steps the view model goes first. A cancelled
 * disappearing stops before the base logic.
 */
namespace Galsanex.ViewModel
{
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Threading.Tasks;
    using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
    using DorneBex.Licensing.Model; using Galsanex.Model;
    using DorneBex.Mvvm; using Galsanex.Messaging;
    using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
    using DorneBex.WebApi.Shared.Models.Enums;

    /// <summary>
    /// Used to launch <see cref="LicenseAssignmentDetailsViewModel"/> modally as a tabbed view.
    /// </summary>
    [ScreenMessage]
    public class LicenseAssignmentDetailsMessage : ScreenChangeMessage<LicenseAssignmentDetailsViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Decoded query from the last ApplyQueryAttributes call. It is kept only until the next
        /// OnAppearing gives it to the view model.
        /// </summary>
        private NameValueCollection _query;

        public string RouteName => "LicenseAssignmentDetails";


        /// <inheritdoc />
        public LicenseAssignmentDetailsMessage(LicenseAssignment licenseAssignment, TargetProduct targetProduct) : base(ViewContext.None)
        {
            // Only this constructor sets modal presentation. The URI constructor does not set Type
            // here.
            Type = ScreenRequestType.Modal;
            LicenseAssignment = licenseAssignment;
            TargetProduct = targetProduct;
        }


        /// <summary>
        /// Gets the <see cref="Licensing.Model.LicenseAssignment"/> responsible for defining this license assignment.
        /// </summary>
        public LicenseAssignment LicenseAssignment { get; }

        /// <summary>
        /// Gets the <see cref="TargetProduct"/> to filter the local projects returned by the API against.
        /// </summary>
        public TargetProduct TargetProduct { get; }


        /// <summary>
        /// This path never sets LicenseAssignment or TargetProduct, so both stay null.
        /// </summary>
        private LicenseAssignmentDetailsMessage(System.Uri uri) : base(uri)
        {
        }


        public static LicenseAssignmentDetailsMessage Create(System.Uri uri)
        {
            return new LicenseAssignmentDetailsMessage(uri);
        }


        /// <inheritdoc/>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var decodedParameters = new NameValueCollection();
            foreach (var parameter in parameters)
            {
                // Values are URL-decoded and keys kept as given; for example, "a%20b" becomes "a
                // b".
                decodedParameters.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value));
            }
                
            _query = decodedParameters;
            // Handled now as well as on appearing. The override below passes the query to the view
            // model only when ViewModel is not null.
            HandleQueryParameters(decodedParameters);
        }


        /// <inheritdoc cref="ScreenChangeMessage.OnAppearing"/>
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // The stored query is replayed once, after the base appearing logic, then cleared so a
            // reshow does not apply it again.
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }

            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }


        /// <inheritdoc cref="ScreenChangeMessage.OnAppeared"/>
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model is told before the base class finishes the appeared step.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);

            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

 
        /// <inheritdoc cref="ScreenChangeMessage.OnDisappeared"/>
        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // ViewModel can be null here, so it is checked before the call.
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }


        /// <inheritdoc cref="ScreenChangeMessage.OnDisappearing"/>
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                // The view model can stop the close by setting Cancel on the shared args.
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

                // Canceled requests will not continue any release logic.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);

            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
