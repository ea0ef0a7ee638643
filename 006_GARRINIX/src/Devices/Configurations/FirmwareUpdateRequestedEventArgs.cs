/*
 * Carries the file named in a firmware update request, fixed at construction.
 */
namespace GARRINIX.Devices.Configurations
{
    public class FirmwareUpdateRequestedEventArgs
    {
        public FirmwareUpdateRequestedEventArgs(string file)
        {
            File = file;
        }

        public string File { get; }
    }
}
