/*
 * Returns the device model, OEM name and OS version as plain strings, with no awaiting.
 */
namespace Galsanex.Services;

public interface IDeviceInformationService
{
    string GetDeviceModel();
    string GetDeviceOemName();
    string GetOsVersion();
}
