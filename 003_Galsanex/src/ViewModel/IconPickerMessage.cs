/*
 * Screen request that pushes the icon picker, carrying the originally selected icon and the list
 * of icons to choose from into IconPickerViewModel. Route parameters arrive through
 * ApplyQueryAttributes, are URL-decoded, passed on at once and also kept until the screen appears,
 * when the view model receives them again. Each lifecycle hook forwards to the view model. The
 * view model runs after the base hook when appearing and before it for appeared and disappearing,
 * where it may veto the rest of the step.
 */
using System.ComponentModel;
using System.Collections.Specialized;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Net;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class IconPickerMessage : ScreenChangeMessage<IconPickerViewModel>
        , IRoutableScreenRequest
    {
        public string RouteName { get; } = "IconPicker";

        private NameValueCollection? _query;

        public IconPickerMessage(MenuItem originalSelectedIcon, IList<MenuItem> selectableIcons)
            : base(ViewContext.None)
        {
            Type = ScreenRequestType.ViewModelCreation;
            Animation = AnimationType.Push;
            OriginalSelectedIcon = originalSelectedIcon;
            SelectableIcons = selectableIcons;
        }

        public MenuItem OriginalSelectedIcon { get; }
        public IList<MenuItem> SelectableIcons { get; private set; }

        /// <summary>
        /// Create uses this for route-based navigation; such messages leave OriginalSelectedIcon
        /// and SelectableIcons null, and the view model treats a null list as empty.
        /// </summary>
        private IconPickerMessage(Uri uri)
            : base(uri)
        {
        }

        public static IconPickerMessage Create(Uri uri) => new(uri);

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var nvc = new NameValueCollection();
            foreach (var kvp in parameters)
            {
                // Values are URL-decoded here, so handlers receive "a%20b" as "a b"; keys cannot
                // repeat because they come from a dictionary.
                nvc.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
            }
            _query = nvc;
            HandleQueryParameters(nvc);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // The stored query reaches the view model after the base hook; clearing it afterwards
            // stops a later reshow from applying the same parameters again.
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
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
                // If the view model sets Cancel, the base disappearing step is skipped.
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
            // Nothing reaches the view model while ViewModel is null; a null collection is passed
            // through unchanged.
            ViewModel?.HandleQueryParameters(nameValueCollection!);
        }
    }
}
