using System.Runtime.InteropServices;
using System.Text;

namespace Galsanex.Wpf.Licensing;

/// <summary>
/// Windows calls the licensing code makes.
/// </summary>
internal static class NativeMethodsExt
{
    /// <summary>
    /// Reads the serial number, name and file system of the volume at the root path.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetVolumeInformation(
        string rootPathName,
        StringBuilder volumeNameBuffer,
        uint volumeNameSize,
        ref uint volumeSerialNumber,
        ref uint maximumComponentLength,
        ref uint fileSystemFlags,
        StringBuilder fileSystemNameBuffer,
        uint fileSystemNameSize);
}
