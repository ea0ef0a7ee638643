/*
 * Abstract base for geolocators backed by platform location services, whose ProviderName returns
 * the constant "Location Services".
 */
namespace GARRINIX.Devices
{
    public abstract class LocationServicesGeolocator : GeoLocatorBase, IGeoLocator
    {
        public const string Name = "Location Services";

        protected LocationServicesGeolocator()
        {
        }

        public override string ProviderName => Name;
    }
}
