/*
 * Drives a confirm-or-cancel screen for one feature style of a reference layer.
 * EditReferenceLayerStyleMessage carries the FeatureStyleViewModel and relays each lifecycle step
 * to EditReferenceLayerStyleViewModel, holding query parameters until OnAppearing. The view model
 * exposes the style for binding. OK sets StyleShouldUpdate on the message before hiding, while
 * Close hides without setting it. The opener reads the flag after the screen hides to decide
 * whether to save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class EditReferenceLayerStyleMessage
        : ScreenChangeMessage<EditReferenceLayerStyleViewModel>
        , IRoutableScreenRequest
    {
        /// <summary>
        /// Decoded query parameters waiting for the next OnAppearing; null when none are pending.
        /// </summary>
        NameValueCollection _query;

        public string RouteName { get; } = "EditReferenceLayerStyle";

        public FeatureStyleViewModel Style { get; set; }

        /// <summary>
        /// Result the opener reads once this screen hides; it stays false unless SelectOk runs.
        /// </summary>
        public bool StyleShouldUpdate { get; set; }

        public EditReferenceLayerStyleMessage(FeatureStyleViewModel style)
            : base(ViewContext.None)
        {
            Style = style;
            Type = ScreenRequestType.Transition;
        }

        private EditReferenceLayerStyleMessage(Uri uri)
            : base(uri)
        { }

        public static EditReferenceLayerStyleMessage Create(Uri uri)
        {
            return new EditReferenceLayerStyleMessage(uri);
        }

        /// <summary>
        /// Values are URL-decoded and then handled at once. They are also stored for OnAppearing,
        /// since the view model may not exist yet.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new NameValueCollection();
            foreach (var kvp in parameters)
            {
                query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
            }

            _query = query;
            HandleQueryParameters(query);
        }

        /// <summary>
        /// After the base step, the pending query reaches the view model and is cleared, so it is
        /// applied only once.
        /// </summary>
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
                ViewModel.HandleQueryParameters(_query);

            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        /// <summary>
        /// The view model step runs first and the base step second, the reverse of the order in
        /// OnAppearing.
        /// </summary>
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <summary>
        /// A Cancel set by the view model stops the base disappearing step from running.
        /// </summary>
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, [NotNull] CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                if (cancelEventArgs.Cancel)
                    return;
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
                return;
        }

        [RequiresDynamicCode("HandleQueryParameters creates a ViewModel instance")]
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }

    public class EditReferenceLayerStyleViewModel
        : ScreenViewModel<EditReferenceLayerStyleMessage>
    {
        AsyncRelayCommand _closeCommand;
        AsyncRelayCommand _selectOkCommand;
        FeatureStyleViewModel _style;

        public AsyncRelayCommand CloseCommand => _closeCommand ??=
            new AsyncRelayCommand(Close);

        public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??=
            new AsyncRelayCommand(SelectOk);

        public FeatureStyleViewModel Style
        {
            get => _style;
            set => SetProperty(ref _style, value);
        }


        /// <summary>
        /// Takes the style from the message as the screen appears, so the bound Style is the
        /// opener's own item.
        /// </summary>
        public override Task OnAppeared(EditReferenceLayerStyleMessage message)
        {
            Style = message.Style;
            return base.OnAppeared(message);
        }

        /// <summary>
        /// The flag is set before hiding so it is already in place when the opener's after-hidden
        /// callback reads it.
        /// </summary>
        private async Task SelectOk()
        {
            Message.StyleShouldUpdate = true;
            await Message.TryHide().ConfigureAwait(false);
        }

        private async Task Close()
        {
            await Message.TryHide().ConfigureAwait(false);
        }
    }
}
