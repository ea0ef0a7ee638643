/*
 * Event data carrying the geolocator an event concerns; ProviderName reads through to it on each
 * access.
 */
using System;

namespace GARRINIX.Devices
{
    public class ProviderEventArgs : EventArgs
    {
        public ProviderEventArgs(IGeoLocator provider)
        {
            Provider = provider;
        }

        public IGeoLocator Provider { get; }
        public string ProviderName => Provider.ProviderName;
    }
}
