/*
 * Builds a registration number tied to this machine and checks unlock codes against it.
 * GetRegistrationNumber puts the constructor token in front of the first 12 characters of a
 * machine ID, with dashes removed. GetMachineId reads the Windows publisher system ID as hex. If
 * that fails, the volume serial of the drive holding the common documents folder is used instead.
 * IsUnlockCodeValid checks an unlock code by encrypting the registration number with CryptoSharp.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using LorroMex.Licensing;

namespace Galsanex.Wpf.Licensing;

public class UniqueIdRegistrationProvider(string token) : IRegistrationProvider
{
    /// <summary>
    /// Empty tokens also throw ArgumentNullException, so every registration number starts with a
    /// non-empty prefix.
    /// </summary>
    private readonly string _token = !string.IsNullOrEmpty(token) ? token : throw new ArgumentNullException(nameof(token));

    public string GetRegistrationNumber()
    {
        string machineId;
        try
        {
            machineId = GetMachineId();
        }
        catch (Exception)
        {
            // Fall back to old method
            machineId = GetVolumeSerial();
        }
        // At least 12 characters must remain once dashes are removed, or Substring throws. The
        // volume fallback always gives exactly 12.
        return _token + machineId.Replace("-", string.Empty).Substring(0, 12);
    }

    public string GetMachineId()
    {
        try
        {
            var id = Windows.System.Profile.SystemIdentification.GetSystemIdForPublisher();
            // IDs of 12 bytes or fewer, and null IDs, fall through to the volume serial.
            if (id?.Id is { Length: > 12 })
            {
                using var provider = Windows.Storage.Streams.DataReader.FromBuffer(id.Id);
                var bytes = new byte[id.Id.Length];
                provider.ReadBytes(bytes);
                // BitConverter writes two hex digits per byte, joined by dashes. For example, 13
                // bytes give 26 digits once the dashes are stripped.
                var idNum = BitConverter.ToString(bytes);
                if (idNum.Length >= 12)
                {
                    return idNum.Replace("-", string.Empty);
                }
            }
        }
        catch (Exception ex)            {
            App.Logger.LogWarning("Failed to get machine ID through Windows 10 APIs.  Falling back to volume ID method");
            App.Logger.LogWarning(ex, ex.Message);
        }

        return GetVolumeSerial();
    }

    public bool IsUnlockCodeValid(ILicense license)
    {
        try
        {
            // A missing registration number or unlock code counts as invalid rather than throwing.
            if (license.RegistrationNumber == null || license.UnlockCode == null) return false;
            var cryptoSharp = new CryptoSharp();
            var tempcode = cryptoSharp.Encrypt(license.RegistrationNumber);
            // The encrypted registration number is split at character 40. The unlock code must
            // equal the tail, and decrypting the head joined with the code must give back the
            // registration number.
            var tempcode2 = cryptoSharp.Decrypt(tempcode[..40] + license.UnlockCode);
            return license.UnlockCode == tempcode[40..] && tempcode2 == license.RegistrationNumber;
        }
        catch
        {
            // Any failure, such as ciphertext shorter than 40 characters, is treated as an invalid
            // code.
            return false;
        }
    }

    private static string GetVolumeSerial()
    {
        // Convert the drive letter to a serial number
        var drivePath = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
        const uint VolSerialNum = 0;
        const uint MaxCompLen = 0;
        const uint FileSysFlags = 0;

        var volSerialNum = VolSerialNum;
        var maxCompLen = MaxCompLen;
        var volLabelSzBuf = new StringBuilder(256);
        var fileSysFlags = FileSysFlags;
        var fileSysNameSzBuf = new StringBuilder(256);
        // The label and file system name buffers hold 256 characters each. Only the serial is
        // used.
        NativeMethodsExt.GetVolumeInformation(drivePath, volLabelSzBuf, (uint)volLabelSzBuf.Capacity
            , ref volSerialNum, ref maxCompLen, ref fileSysFlags, fileSysNameSzBuf,
            (uint)fileSysNameSzBuf.Capacity);
        var sn = volSerialNum.ToString("x");

        // Left-pads the hex serial to 8 digits. For example, 0x1A2B becomes 00001a2b.
        while (sn.Length < 8 && sn.Length <= 8)
        {
            sn = "0" + sn;
        }

        // Adding four zeros gives 12 characters, for example 000000001A2B, which matches
        // Substring(0, 12) in GetRegistrationNumber.
        var fullsn = ("0000" + sn);
        fullsn = fullsn.ToUpper();
        return fullsn;
    }

    public string GetMachineName() => Environment.MachineName;
}
