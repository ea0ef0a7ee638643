using DynamicData;
using DynamicData.Binding;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Filtering;


namespace Galsanex.ViewModel.Map {
    /// <summary>
    /// Group header for online base-map layers; it cannot be selected itself and mirrors the
    /// service's online layer list as child options.
    /// </summary>
    public class BaseMapLayerCategoryOption : MapLayerOption {

        private readonly IMapLayerService _mapLayerService;
        private IDisposable? _layersSubscription;


        public BaseMapLayerCategoryOption(IMapLayerService mapLayerService, ISelectableLayerMapViewModel map, ICascadingSelectionHost host) : base(map, host, StringResources.OnlineLayers, MapLayerType.Online, false) {
            _mapLayerService = mapLayerService;
            IsSelectable = false;
            IsGroup = true;
        }


        /// <summary>
        /// Selecting the group must not push selection onto every child, because only one base
        /// layer is active at a time.
        /// </summary>
        protected override Task OnCascadeChildSelectionState(bool value, CascadingSelectionItem? originator, CascadingSelectionItem? child) {
            Logger.LogDebug("Parent selection state doesn't need to cascade to children.");
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                foreach (var layer in this.Children.OfType<BaseMapLayerOption>()) {
                    layer.Dispose();
                }

                // Assumes Load ran first, since the subscription is created only there.
                _layersSubscription!.Dispose();
            }

            base.Dispose(disposing);
        }

        public Task Load() {
            //Convert our underlying list of Google Map Types into a bindable collection
            var cascadingSelectionCollection = new ObservableCollectionExtended<CascadingSelectionItem>();
            this._layersSubscription = this._mapLayerService.OnlineLayers.Connect()
                .Transform(l => {
                    var layer = new BaseMapLayerOption(this.Map, l, this.Host);

                    //Outside of Mobile, every online layer is available without a membership.
                    var isGoogle = this.Host.App.Platform != ApplicationPlatform.Mobile;

                    //We force Stadia-hosted layers (e.g. Mapbox) to not require a membership since the user
                    //provides their own plan/keys
                    var isStadia = IsStadia(layer);

                    // Mobile requires a Lite membership for every online layer except
                    // Stadia-hosted ones.
                    layer.RequiredAccess = isGoogle || isStadia ? UserAccessLevel.Free : UserAccessLevel.Lite;
                    return layer;
                })
                .Cast(o => o as CascadingSelectionItem)
                .SortAndBind(cascadingSelectionCollection, Comparer<CascadingSelectionItem>.Create((x, y) => {
                    // Stadia-hosted layers sort ahead of all others; within each group, order is
                    // by display text, ignoring case.
                    return IsStadia(x) && !IsStadia(y) ? -1 :
                        !IsStadia(x) && IsStadia(y) ? +1 :
                        string.Compare(x.Text, y.Text, StringComparison.CurrentCultureIgnoreCase);
                }))
                .ObserveOnUI(this.Host.App) //Dispatch to the UI dispatcher for binding
                .Subscribe();

            //Set the children of our category to the filter source
            return SetChildren(cascadingSelectionCollection);
        }

        /// <summary>
        /// False for any item that is not a BaseMapLayerOption.
        /// </summary>
        public static bool IsStadia(CascadingSelectionItem option) => option is BaseMapLayerOption baseLayer && baseLayer.LayerSource.Source switch {
            MapTileSource.StadiaSmooth or MapTileSource.StadiaDark or MapTileSource.StadiaToner
                or MapTileSource.StadiaStreet or MapTileSource.StadiaSatellite => true,
            _ => false
        };
    }
}
