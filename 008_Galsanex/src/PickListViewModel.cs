/*
 * Defines a modal pick-list screen: PickListMessage is the routable screen request that carries a
 * PickListViewModel, and the view model exposes the PickListSelector it was built with. Query
 * parameters from routing are URL-decoded, passed to the base and to the view model, and kept
 * until the screen appears so the view model is given them then. Lifecycle hooks forward to the
 * view model: on appearing the base runs first, while on disappearing the view model runs first
 * and may cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Galsanex.Models;
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex
{
    public class PickListMessage : ScreenChangeMessage<PickListViewModel>,
                                   IRoutableScreenRequest
    {
        /// <summary>
        /// Decoded query held from ApplyQueryAttributes until the next OnAppearing, then cleared.
        /// </summary>
        NameValueCollection _query;
        public string RouteName { get; } = "PickList";

        public PickListMessage(PickListViewModel viewmodel) : base(
                viewmodel,
                ViewContext.Any
               )
        {
            Type = ScreenRequestType.Modal;
        }

        /// <summary>
        /// Used by Create when the screen is built from a route URI rather than from a view model
        /// instance.
        /// </summary>
        PickListMessage(Uri uri) : base(uri)
        {
        }

        public static PickListMessage Create(Uri uri) => new PickListMessage(uri);

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var nameValueCollection = new NameValueCollection();

            foreach (var keyValuePair in parameters)
            {
                // Add appends to an existing key instead of replacing it, so a repeated key keeps
                // every decoded value.
                nameValueCollection.Add(
                        keyValuePair.Key,
                        WebUtility.UrlDecode(keyValuePair.Value)
                       );
            }

            _query = nameValueCollection;
            HandleQueryParameters(nameValueCollection);
        }

        protected sealed override async Task OnAppearing(
                IViewNavigation viewHost,
                IViewModel viewModel,
                bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow)
                      .ConfigureAwait(false);

            // Gives the stored query to the view model again: the ViewModel?. call in
            // HandleQueryParameters skips it when no view model is attached yet, and clearing
            // afterwards stops a reshow from applying the same query twice.
            if (_query is not null)
            {
                ViewModel.HandleQueryParameters(_query);
            }

            _query = null;

            await ViewModel.OnAppearing(this)
                           .ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(
                IViewNavigation viewHost,
                IViewModel   viewModel,
                bool isReshow)
        {
            await base.OnAppeared(viewHost, viewModel, isReshow)
                      .ConfigureAwait(false);

            await ViewModel.OnAppeared(this)
                           .ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // The view model is notified before the base teardown, and only when one is attached.
            if (ViewModel is { } viewmodel)
            {
                    await viewmodel.OnDisappeared(this)
                                   .ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost)
                      .ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(
                IViewNavigation viewHost,
                IViewModel viewModel,
                bool isReshow,
                System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            if (ViewModel is { } viewmodel)
            {
                await viewmodel.OnDisappearing(this, cancelEventArgs)
                               .ConfigureAwait(false);

                // A view model that sets Cancel keeps the screen: the base disappearing logic is
                // then skipped.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs)
                      .ConfigureAwait(false);
        }

        protected override void HandleQueryParameters(
                NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
    
    public class PickListViewModel : ScreenViewModel<PickListMessage>
    {

        public PickListViewModel(PickListSelector selector)
        {
            Selector = selector;
        }

        public PickListSelector Selector { get; }
    }
}
