/*
 * Binder whose OnBound hook, after the base work, makes the service switch to its pending locator
 * configuration.
 */
using System.Threading.Tasks;
using LorroMex.Android.Services;

namespace GARRINIX.Android
{
	public class GeoLocatorServiceBinder : ServiceBinder<GeoLocatorService>
	{
		public GeoLocatorServiceBinder(GeoLocatorService service) : base(service)
		{
		}

		/// <inheritdoc />
		protected override async Task OnBound()
		{
			await base.OnBound().ConfigureAwait(false);
			await TypedService.CompleteBind().ConfigureAwait(false);
		}
	}
}
