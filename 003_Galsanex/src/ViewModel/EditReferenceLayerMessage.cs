/*
 * Drives the screen for editing a reference layer's styles and search filter.
 * EditReferenceLayerMessage carries the OfflineLayer and relays each lifecycle step to
 * EditReferenceLayerViewModel. Query parameters that arrive before the view model exists are held
 * until OnAppearing. When the screen appears, the view model loads the layer's styles and filter
 * on a background task. Each style can be opened in EditReferenceLayerStyleMessage, and OK there
 * saves the whole style list; OK here saves filter and styles before hiding, while Close hides
 * without saving.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel.Map;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class EditReferenceLayerMessage
        : ScreenChangeMessage<EditReferenceLayerViewModel>
        , IRoutableScreenRequest
    {
        /// <summary>
        /// Query parameters kept by ApplyQueryAttributes until the next OnAppearing hands them to
        /// the view model; null means none are pending.
        /// </summary>
        NameValueCollection _query;

        public OfflineLayer Layer { get; set; }

        public string RouteName { get; } = "EditReferenceLayer";

        /// <summary>
        /// Builds the message in code from a layer; the Uri constructor below serves routed
        /// navigation, where this class does not assign Layer.
        /// </summary>
        public EditReferenceLayerMessage(OfflineLayer layer)
            : base(ViewContext.None)
        {
            Layer = layer;
            Type = ScreenRequestType.Transition;
        }

        private EditReferenceLayerMessage(Uri uri)
            : base(uri)
        { }

        public static EditReferenceLayerMessage Create(Uri uri)
        {
            return new EditReferenceLayerMessage(uri);
        }

        /// <summary>
        /// Each value is URL-decoded, so "a%20b" becomes "a b". The result is handled at once and
        /// also kept for OnAppearing, since the view model may not exist yet.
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
        /// The base step runs first; the pending query then goes to the view model and is cleared,
        /// so a reshow does not apply it a second time.
        /// </summary>
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
                ViewModel.HandleQueryParameters(_query);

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
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <summary>
        /// The view model may veto leaving by setting Cancel; when it does, the base disappearing
        /// step is skipped entirely.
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

    public class EditReferenceLayerViewModel
        : ScreenViewModel<EditReferenceLayerMessage>
    {
        /// <summary>
        /// Commands are created on first access and then reused, so bindings get the same instance
        /// each time.
        /// </summary>
        AsyncRelayCommand _closeCommand;
        AsyncRelayCommand _selectOkCommand;
        AsyncRelayCommand<FeatureStyleViewModel> _editStyleCommand;

        public AsyncRelayCommand CloseCommand => _closeCommand ??=
            new AsyncRelayCommand(Close);

        public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??=
            new AsyncRelayCommand(SelectOk);

        public AsyncRelayCommand<FeatureStyleViewModel> EditStyleCommand => _editStyleCommand ??=
            new AsyncRelayCommand<FeatureStyleViewModel>(EditStyle);

        IMapLayerService _mapLayerService;
        string _filterValue;

        public EditReferenceLayerViewModel(IMapLayerService mapLayerService)
        {
            _mapLayerService = mapLayerService;
        }

        public List<FeatureStyleViewModel> Styles { get; private set; }
        public OfflineLayer Layer { get; private set; }
        public string FilterValue
        {
            get => _filterValue;
            set => SetProperty(ref _filterValue, value);
        }


        /// <summary>
        /// Layer is set synchronously so bindings show it at once. Styles and the filter arrive
        /// later from a background task that is not awaited but handed to SafeFireAndForget with
        /// the Logger. Styles stays null until that task assigns it.
        /// </summary>
        public override Task OnAppeared(EditReferenceLayerMessage message)
        {
            Layer = message.Layer;
            OnPropertyChanged(nameof(Layer));
            Task.Run(async () =>
            {
                var styles = await _mapLayerService.GetStylesForLayer(Layer);
                // Each style is wrapped together with the service's sample-image generator, so
                // each item can produce a sample image from its style.
                Styles = styles.Select(x => new FeatureStyleViewModel(x, _mapLayerService.GenerateSampleImageFromStyle)).ToList();
                OnPropertyChanged(nameof(Styles));
                FilterValue = _mapLayerService.GetSearch(Layer);

            }).SafeFireAndForget(Logger);
            // The base appeared handler runs once the background load has been started.
            return base.OnAppeared(message);
        }



        /// <summary>
        /// The editor receives the item from Styles itself. The save after it hides writes the
        /// whole current list, not only this style, and nothing is saved if the editor closes
        /// without OK.
        /// </summary>
        private async Task EditStyle(FeatureStyleViewModel featureStyleViewModel)
        {
            var msg = new EditReferenceLayerStyleMessage(featureStyleViewModel);
            await msg.Show();
            // Runs after the editor has hidden; StyleShouldUpdate is set only by the editor's OK
            // command.
            msg.AfterHidden(async m =>
            {
                if (m.StyleShouldUpdate)
                {
                    await _mapLayerService.UpdateStylesForOfflineLayer(Layer, Styles.Select(x => x.Style).ToList());
                }
            });
        }

        /// <summary>
        /// Does nothing while styles are still loading, which leaves the screen open. Otherwise the
        /// filter is saved, then the styles, and the screen hides only after both.
        /// </summary>
        private async Task SelectOk()
        {
            if (Styles == null)
                return;
            _mapLayerService.UpdateSearch(Layer, FilterValue);
            await _mapLayerService.UpdateStylesForOfflineLayer(Layer, Styles.Select(x => x.Style).ToList());
            await Message.TryHide().ConfigureAwait(false);
        }

        /// <summary>
        /// Hides without saving here; styles already saved through EditStyle stay saved.
        /// </summary>
        private async Task Close()
        {
            await Message.TryHide().ConfigureAwait(false);
        }
    }
}
