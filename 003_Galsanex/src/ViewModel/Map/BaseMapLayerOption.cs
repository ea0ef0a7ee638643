using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel.Filtering;


namespace Galsanex.ViewModel.Map {
    /// <summary>
    /// One selectable online base layer, kept in sync with the map's active BaseMapLayerSource.
    /// </summary>
    public class BaseMapLayerOption : MapLayerOption {

        public BaseMapLayerOption(ISelectableLayerMapViewModel map, MapTileLayerSource layerSource, ICascadingSelectionHost host) : base(map, host, layerSource.DisplayName, MapLayerType.Online, false) {
            this.IsSelectable = true;
            this.IsGroup = false;
            LayerSource = layerSource;

            // Unsubscribed in Dispose so the map does not keep this option alive.
            map.PropertyChanged += OnMapPropertyChanged;
            InvalidateSelected();
        }


        protected override void Dispose(bool disposing) {
            Map.PropertyChanged -= OnMapPropertyChanged;
            base.Dispose(disposing);
        }

        public MapTileLayerSource LayerSource { get; }


        protected override async Task OnIsSelectedChanged(bool? previous, bool? value, SelectionChangeSource source, CascadingSelectionItem? originator) {
            await base.OnIsSelectedChanged(previous, value, source, originator);

            //We're being selected
            if (value == true) {
                //Use this layer source as our active map layer
                this.Map.BaseMapLayerSource = this.LayerSource;
            }
            else {
                //We were already selected, and the user tapped us again, so unselect this layer source as the map's active layer
                if (previous == true && this.Map.BaseMapLayerSource == this.LayerSource) {
                    // Cleared only when this layer is still the active one, so deselecting never
                    // wipes a layer chosen elsewhere.
                    this.Map.BaseMapLayerSource = null;
                }
            }

            //Remember user-selected layer between launches
            if (source == SelectionChangeSource.Self) {
                try {
                    var storage = this.Host.App.Ioc.Get<IProjectStorage>();
                    // Only user-made changes are persisted; selection changes from code or map
                    // sync leave the stored setting untouched.
                    if (value == true && this.LayerSource.Source is { } saved) {
                        //Check for old GoogleMap layer source types
                        //If the user directly selects a Mapbox layer source, then we want to respect that as the preferred layer source to use going forward.
                        if (this.Host.App.Platform == ApplicationPlatform.Mobile && IsGoogleSource(saved)) {
                            //Only Windows will persist Google Map layers (Mobile no longer allows them since the 3rd-party WinForms map control has been removed)
                            await storage.DeleteSetting("online_layer").ConfigureAwait(false);
                        }
                        else {
                            // The enum name is stored, so renaming MapTileSource members would
                            // orphan saved values.
                            await storage.SaveSettingAsync("online_layer", null, saved.ToString()).ConfigureAwait(false);
                        }
                    }
                    else if (previous == true && this.Map.BaseMapLayerSource == null) {
                        //Restore the default layer source
                        await storage.DeleteSetting("online_layer").ConfigureAwait(false);
                    }
                }
                catch (Exception ex) {
                    // A failure to persist is logged and swallowed, so the selection itself still
                    // takes effect.
                    this.Logger.LogWarning(ex, "Failed to persist user-selected online base-map layer");
                }
            }
        }


        /// <summary>
        /// Returns true for sources like MapTileSource.GmapTerrain, which were used by the built-in WinForms MapControl, the
        /// use of these sources was retired, but they're requested for attribution in the caching location factory so that:
        /// A. Anyone who previously had one of these sources cached will be able to use the cached version (which otherwise
        ///    would fail on copyright assertion when attempting to use these).
        /// B. To avoid using Google Maps, in any way, in Galsanex for Mobile.
        /// </summary>
        private static bool IsGoogleSource(MapTileSource source) => source switch {
            MapTileSource.GoogleRoad or MapTileSource.GoogleSatellite or MapTileSource.GoogleTerrain or MapTileSource.GoogleHybrid => true,
            _ => false
        };


        private void InvalidateSelected() {
            // Runs both at construction and on every map change, so exactly the options matching
            // the active source appear selected.
            this.IsSelected = Equals(this.Map.BaseMapLayerSource, this.LayerSource);
        }

        private void OnMapPropertyChanged(object? sender, PropertyChangedEventArgs e) {
            if (e.PropertyName!.Equals(nameof(Map.BaseMapLayerSource))) {
                InvalidateSelected();
            }
        }
    }
}
