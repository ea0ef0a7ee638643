/*
 * Wraps a geospatial geometry renderer for a details view and exposes a command that shows a
 * navigation message for its geometry. The message is labelled with the record's name and styled
 * with the record type's color and icon.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Gis;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Galsanex.ViewModel.TraitDataValues;

#pragma warning disable CA1416 // Validate platform compatibility

namespace Galsanex.ViewModel
{
    public class GeoSpatialDetailsViewModel : ViewModelBase
    {
        AsyncRelayCommand _navigateCommand;

        public GeoSpatialDetailsViewModel(IGeospatialGeometryRenderer geospatialTraitData)
        {
            GeospatialTraitData = geospatialTraitData;
        }

        public IGeospatialGeometryRenderer GeospatialTraitData { get; }

        /// <summary>
        /// The command is created on first access and cached, so every binding gets the same
        /// command instance.
        /// </summary>
        public AsyncRelayCommand NavigateCommand => _navigateCommand ??
                                                    (_navigateCommand = new AsyncRelayCommand(Navigate));

        Task Navigate()
        {
            // Color and Icon stay null when the trait has no record type.
            var navigateMessage = new NavigateMessage(GeospatialTraitData.Geometry, GeospatialTraitData.Record.Name){
                                                                                 Color = GeospatialTraitData.RecordTypeTrait.RecordType?.Color,
                                                                                 Icon = GeospatialTraitData.RecordTypeTrait.RecordType?.GetIcon()
            };
            // The command completes when showing the message completes.
            return navigateMessage.Show();
        }
    }
}
