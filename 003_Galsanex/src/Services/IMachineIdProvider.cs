/*
 * Supplies identifying strings for this machine, its user and its device name.
 */
namespace Galsanex.Services
{
    public interface IMachineIdProvider
    {
        string GetMachineId();
        string GetUserName();
        string GetDeviceName();
    }
}
