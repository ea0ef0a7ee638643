using DorneBex.Gis.Devices.Configurations;
using DorneBex.Mvvm;

namespace DorneBex.DataSync.Model
{
	public static class TraitExtensions
	{
		public static AppIcon? GetIcon(this Trait trait)
		{
			int? icon = trait?.MetaData?.Icon;

			if (icon == null)
			{
				return null;
			}

			// The stored int is cast straight to AppIcon, so a value with no matching member still
			// yields an AppIcon rather than null.
			return (AppIcon)icon;
		}
	}
}
