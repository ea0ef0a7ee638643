/*
 * Reads a trait's metadata icon number as an AppIcon.
 */
using GARRINIX.Devices.Configurations; using Galsanex.Storage.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace DorneBex.DataSync.Model
{
	public static class TraitExtensions
	{
		public static AppIcon? GetIcon(this Trait trait)
		{
			// A null trait, null metadata or null icon all give null.
			int? icon = trait?.MetaData?.Icon;

			if (icon == null)
			{
				return null;
			}

			// The cast does no range check, so an unknown number becomes an undefined enum value.
			return (AppIcon)icon;
		}
	}
}
