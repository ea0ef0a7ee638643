/*
 * Wraps a geolocation provider as a menu entry, taking its label from the provider name and
 * choosing the icon and color by whether the provider's port is a Bluetooth serial link.
 */
using System;

using GARRINIX.Devices;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel
{
    public class GeoLocatorOption : MenuItem
    {
        public GeoLocatorOption(IGeoLocator locator)
            : base(null, locator?.ProviderName)
        {
            Locator = locator ?? throw new ArgumentNullException(nameof(locator));
            // A provider that is not an IPortInfoGeoLocator, or has no PortInfo, counts as
            // non-Bluetooth.
            IsBluetooth = (Locator as IPortInfoGeoLocator)?.PortInfo?.IsBluetoothSerial ?? false;
            Icon = IsBluetooth ? AppIcon.MUTDssBluetooth : AppIcon.MUTConnection;
            if (IsBluetooth)
            {
                Color = "#1A75CF";
            }
            DisplayName = locator.ProviderName;
        }
        public string DisplayName { get; }
        public bool IsBluetooth { get; }
        public IGeoLocator Locator { get; }
    }
}
