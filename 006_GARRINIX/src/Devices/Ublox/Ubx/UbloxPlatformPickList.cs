using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox.Ubx
{
	/// <summary>
	/// Pick list of the dynamic platform models of the u-blox navigation engine (CFG-NAV5).
	/// </summary>
	public class UbloxPlatformPickList : EnumPickListConfigurationParameter<UbloxPlatform>
	{
		public UbloxPlatformPickList(ReceiverConfiguration parent) : base(parent)
		{
		}

		/// <summary>
		/// Platforms without a localized name are shown by their enum name.
		/// </summary>
		protected override string GetDisplayValue(UbloxPlatform type)
		{
			return type switch
			{
				UbloxPlatform.Portable => Resources.Portable,
				UbloxPlatform.Stationary => Resources.Stationary,
				UbloxPlatform.Pedestrian => Resources.Pedestrian,
				UbloxPlatform.Automotive => Resources.Automotive,
				_ => type.ToString()
			};
		}
	}
}
