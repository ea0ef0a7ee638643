/*
 * Screen request that shows an ImagePreviewViewModel with back navigation allowed, or is rebuilt
 * from a route URI through Create. Route parameters are URL-decoded in ApplyQueryAttributes and
 * passed on at once where a view model exists. They are also kept until the screen appears, are
 * handed to the view model once more and then cleared. Lifecycle hooks forward to the view model,
 * which may cancel disappearing before the base step runs.
 */
using System.ComponentModel;
using System.Collections.Specialized;
using System.Net;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class ImagePreviewMessage : ScreenChangeMessage<ImagePreviewViewModel>
        , IRoutableScreenRequest
    {
        private NameValueCollection? _query;

        public string RouteName { get; } = "ImagePreview";

        /// <summary>
        /// Takes a view model that is already built, so the caller fixes which image is previewed.
        /// </summary>
        public ImagePreviewMessage(ImagePreviewViewModel viewModel)
            : base(viewModel, ViewContext.None)
        {
            Type = ScreenRequestType.ViewModelCreation;
            IsBackPrevented = false;
        }

        private ImagePreviewMessage(Uri uri)
            : base(uri)
        {
        }

        public static ImagePreviewMessage Create(Uri uri) => new(uri);

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var nvc = new NameValueCollection();
            foreach (var kvp in parameters)
            {
                nvc.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
            }
            _query = nvc;
            HandleQueryParameters(nvc);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // Clearing the stored query after handing it over stops a reshow from passing the same
            // parameters again.
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model's OnAppeared runs before the base hook, the reverse of the appearing
            // order above.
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
                // When the view model cancels, the base disappearing step is skipped.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        protected override void HandleQueryParameters(NameValueCollection? nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            // Nothing is forwarded while no view model is attached; a null collection reaches the
            // view model unchanged.
            ViewModel?.HandleQueryParameters(nameValueCollection!);
        }
    }
}
