using System;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using Galsanex.Services;
using Galsanex.Model;

namespace Galsanex.Wpf.Services;

using Windows.Security.ExchangeActiveSyncProvisioning;

public class WpfDeviceInformationService : IDeviceInformationService
{
    /// <summary>
    /// These are public and mutable, and the comparison reads their current value on each call.
    /// </summary>
    public static string DefaultSystemManufacturer = "System manufacturer";
    public static string DefaultSystemProductName = "System Product Name";
    public static string DefaultSystemSku = "SKU";

    /// <summary>Returns the system product name via EasClientDeviceInformation unless it is empty or its default value of
    /// 'System Product Name'; otherwise returns the system SKU unless it is empty or its default value. Otherwise returns null</summary>
    public string GetDeviceModel()
    {
        var deviceInfo = new EasClientDeviceInformation();
        var systemSku = string.IsNullOrEmpty(deviceInfo.SystemSku) || DefaultSystemSku == deviceInfo.SystemSku
            ? null
            : deviceInfo.SystemSku;

        var systemProductName = string.IsNullOrEmpty(deviceInfo.SystemProductName) ||
                                DefaultSystemProductName == deviceInfo.SystemProductName
            ? null
            : deviceInfo.SystemProductName;

        return systemProductName ?? systemSku;
    }

    /// <summary>Returns the system manufacturer as reported by Windows, or null if it is empty or its default value.</summary>
    public string GetDeviceOemName()
    {
        var deviceInfo = new EasClientDeviceInformation();

        var systemManufacturer = string.IsNullOrEmpty(deviceInfo.SystemManufacturer) ||
                                 DefaultSystemManufacturer == deviceInfo.SystemManufacturer
            ? null
            : deviceInfo.SystemManufacturer;

        return systemManufacturer;
    }

    public string GetOsVersion()
    {
        return Environment.OSVersion.ToString();
    }
}
