/*
 * Produces a machine identifier, preferring the registration provider and, if that throws,
 * building "cpu::serial" from the first processor's ProcessorId and the C: volume serial number;
 * user and device names come straight from the environment.
 */
#region

using System;
using System.Linq;
using System.Management;
using Microsoft.Extensions.Logging;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using LorroMex.Licensing;

#endregion

namespace Galsanex.Wpf.Services;

public class MachineIdProvider : IMachineIdProvider
{
    private readonly IRegistrationProvider _registrationProvider;

    public MachineIdProvider(IRegistrationProvider registrationProvider)
    {
        _registrationProvider = registrationProvider;
    }

    public string GetMachineId()
    {
        // Exceptions from the provider are logged and swallowed so the WMI fallback below runs
        // instead.
        try
        {
            return _registrationProvider.GetMachineId();
        }
        catch (Exception ex)
        {
            App.Logger.LogError(ex, ex.Message);
        }

        try
        {
            // Takes the first ProcessorId property found; if no processor reports one or its value
            // is null, "UnknownCpu" is used.
            var cpuId = (
                    from managementObject in new ManagementObjectSearcher(
                        "Select ProcessorId From Win32_processor").Get().OfType<ManagementObject>()
                    from managementBaseObject in managementObject.Properties.OfType<PropertyData>()
                    where managementBaseObject.Name == "ProcessorId"
                    select managementBaseObject)
                .FirstOrDefault()?.Value ?? "UnknownCpu";

            var diskPath = new ManagementObject(@"win32_logicaldisk.deviceid=""C:""");
            diskPath.Get();
            var diskVolumeSerialNumber = diskPath["VolumeSerialNumber"].ToString();

            return $"{cpuId}::{diskVolumeSerialNumber}";
        }
        catch (Exception ex)
        {
            // Any failure in the WMI queries ends here, so callers get a fixed fallback string
            // rather than an exception.
            App.Logger.LogError(ex, "Failed to generate machine id.");
            return "Unknown Device";
        }
    }

    public string GetUserName() => Environment.UserName;

    public string GetDeviceName() => Environment.MachineName;
}
