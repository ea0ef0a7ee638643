/*
 * Wraps a coordinate system, or a search match that holds only an SRID and a name, as one entry
 * for the spatial reference search host. An entry built from a match has no coordinate system yet.
 * The first GetCoordinateSystem call asks the host to resolve it from Srid, and the result is
 * cached for later calls.
 */
using System.Threading.Tasks;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using ProjNet.CoordinateSystems;

namespace Galsanex.ViewModel.Configuration
{
    public class CoordinateSystemViewModel : ViewModelBase
    {
        /// <summary>
        /// Stays null for entries built from a match until GetCoordinateSystem resolves it through
        /// Host.
        /// </summary>
        private CoordinateSystem _coordinateSystem;

        public CoordinateSystemViewModel(CoordinateSystem coordinateSystem, SpatialReferenceSearchViewModel host)
        {
            _coordinateSystem = coordinateSystem;
            Host = host;

            Srid = coordinateSystem.AuthorityCode;
            Text = coordinateSystem.Name;
        }

        public CoordinateSystemViewModel(CoordinateSystemMatch match, SpatialReferenceSearchViewModel host)
        {
            Host = host;

            Srid = match.Srid;
            Text = match.Name;
        }

        public SpatialReferenceSearchViewModel Host { get; }

        public string Text { get; }

        public long Srid { get; }

        public async Task<CoordinateSystem> GetCoordinateSystem()
        {
            if (_coordinateSystem != null)
                return _coordinateSystem;

            _coordinateSystem = await Host.ResolveCoordinateSystem(Srid).ConfigureAwait(false);
            return _coordinateSystem;
        }
    }
}
