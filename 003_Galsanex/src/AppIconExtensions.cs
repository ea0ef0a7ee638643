/*
 * Maps each hardware button purpose to the icon shown for it. Six purposes are handled; any other
 * value throws ArgumentOutOfRangeException naming the parameter.
 */
using System;
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex
{
	public static class AppIconExtensions
	{
		public static AppIcon ToAppIcon(this ButtonPartPurpose buttonPartPurpose)
		{
			switch (buttonPartPurpose)
			{
				case ButtonPartPurpose.TakePhoto:
					return AppIcon.Camera;
				case ButtonPartPurpose.QuickNote:
					return AppIcon.notesQuickNote;
				case ButtonPartPurpose.Navigate:
					return AppIcon.locationCompass;
				case ButtonPartPurpose.FindRecord:
					return AppIcon.findFeatureByLocation;
				case ButtonPartPurpose.PanicAlert:
					// PanicAlert is shown with the Map icon.
					return AppIcon.Map;
				case ButtonPartPurpose.BarcodeScan:
					return AppIcon.barcodeSquareScan;
				default:
					throw new ArgumentOutOfRangeException(nameof(buttonPartPurpose), buttonPartPurpose, null);
			}
		}
	}
}
