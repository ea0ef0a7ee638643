/*
 * Typed connection to GeoLocatorServiceBinder, passing a null binder to its base constructor.
 */
using Android.OS;
using LorroMex.Android.Services;

namespace GARRINIX.Android
{
	public class GeoLocatorServiceConnection : ServiceConnection<GeoLocatorServiceBinder>
	{
		public GeoLocatorServiceConnection() : base((GeoLocatorServiceBinder)null)
		{
		}
	}
}
