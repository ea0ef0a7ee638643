/*
 * View model for a map marker that stands for a group of other screen geometries. Setting
 * ClusterItems raises a change for Count and recolours the marker with the items' shared color, or
 * with a fixed default when the list is null, empty or mixed. Clicking works only when a map was
 * given. It clears the selection on searchable maps and then marks every clustered item as
 * selected.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;


namespace Galsanex.ViewModel.Map {
    public class ClusterMarkerViewModel : ScreenGeometryViewModel {
        private List<ScreenGeometryViewModel>? _clusterItems;

        public ClusterMarkerViewModel(IMapViewModel mapViewModel, Point2D point) : base(mapViewModel, point) {
            Map = mapViewModel;

            if (Map != null) {
                ClickCommand = new AsyncRelayCommand(OnClick);
            }

            Icon = AppIcon.MapClusterMarker;
        }

        public Point2D? Point { get => (Point2D?)Geometry; set => Geometry = value; }

        public List<ScreenGeometryViewModel>? ClusterItems {
            get => _clusterItems;

            set {
                if (SetProperty(ref _clusterItems, value)) {
                    OnPropertyChanged(nameof(Count));
                    UpdateClusterColor(value);
                }
            }
        }

        private void UpdateClusterColor(List<ScreenGeometryViewModel>? clusterItems) {
            string? nextColor = null;

            if (clusterItems == null || clusterItems.Count == 0) {
                Color = "#2F4F4F";
                return;
            }
            else {
                // Items with a null or empty color that come before the first colored item are
                // skipped; after that, an empty color counts as a mismatch. Example: red, red,
                // blue gives the default, while red, red gives red.
                foreach (var item in clusterItems) {
                    if (string.IsNullOrEmpty(nextColor)) {
                        nextColor = item.Color;
                        continue;
                    }

                    if (item.Color != nextColor) {
                        //Mixed colors sampled, use default color
                        Color = "#2F4F4F";
                        return;
                    }
                }
            }

            // Reached when every non-empty color matched. If no item had a color, Color ends up
            // null or empty rather than the default.
            Color = nextColor;
        }

        public int? Count => ClusterItems?.Count;

        public IMapViewModel Map { get; }

        private Task OnClick() {
            //if we're a searchable map then clear the selected items
            if (Map is ISearchableMapViewModel searchableMapViewModel) {
                searchableMapViewModel.ClearAllSelectedItems();
            }

            //Select all of our cluster items to show them on file list tab
            if (ClusterItems != null) {
                foreach (var item in ClusterItems) {
                    item.IsSelected = true;
                }
            }

            return Task.CompletedTask;
        }
    }
}
