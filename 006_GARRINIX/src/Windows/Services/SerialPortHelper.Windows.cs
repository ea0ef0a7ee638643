/*
 * Lists serial COM ports on Windows through WMI and marks the ones that belong to Bluetooth
 * devices. GetSerialPortInfos runs a Win32_PnPEntity query for one device class on a worker
 * thread, pulls a COM name out of each entry's caption or DeviceID, and builds one SerialPortInfo
 * per port. When any Bluetooth port turns up, a second query over the Bluetooth device class runs,
 * and IsMatch pairs each Bluetooth device with a port by PNP id so PopulateBluetoothFriendlyNames
 * can rewrite that port's display name. Failures on single devices are logged and skipped, not
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Positioning;

namespace GARRINIX.Windows.Services
{
    public static class SerialPortHelper
    {
        /// <summary>
        /// Returns one entry per usable COM port, possibly none. Cancellation is checked before
        /// each device and once after the worker ends, so a slow WMI query itself runs to
        /// completion before the token is seen.
        /// </summary>
        public static async Task<IList<SerialPortInfo>> GetSerialPortInfos(ILogger logger, CancellationToken cancellationToken)
        {
            // One stopwatch times both phases; it is restarted before the Bluetooth name lookup so
            // each logged figure covers only its own phase.
            var timer = Stopwatch.StartNew();
            var portInfo = new List<SerialPortInfo>();
            // Written inside the worker lambda and read only after the await, which decides
            // whether the second WMI query runs at all.
            bool hasBluetoothPorts = false;

            await Task.Run(() => {
                const string classGuid = "{4d36e978-e325-11ce-bfc1-08002be10318}";

                var query = new ObjectQuery($"SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{classGuid}\"");

                using (var searcher = new ManagementObjectSearcher(query))
                using (var coll = searcher.Get())
                {
                    logger.Debug($"It took {timer.ElapsedMilliseconds} ms to query {coll.Count} COM objects");

                    foreach (var device in coll)
                    {
                        // Throwing here abandons the whole scan, not just this device, because the
                        // throw sits outside the per-device try.
                        cancellationToken.ThrowIfCancellationRequested();

                        try
                        {
                            using (var port = (ManagementObject) device)
                            {
                                var descriptionProp = port.GetPropertyValue("Caption")?.ToString();

                                // Entries without a Caption are dropped without a log line.
                                if (descriptionProp == null) continue;

                                // LastIndexOf returns -1 when there is no '(', so index is 0 and the
                                // DeviceID fallback runs. For "USB Serial (COM3)", index is 12 and
                                // the slice between the parentheses is "COM3".
                                var index = descriptionProp.LastIndexOf('(') + 1;
                                string portNameSection;
                                if (index > 0)
                                {
                                    // This is the length between the parentheses: for "USB Serial
                                    // (COM3)" the ')' sits at 16, so 16 - 12 = 4 and the slice is
                                    // "COM3".
                                    var commIndex = descriptionProp.LastIndexOf(')') - index;
                                    portNameSection = descriptionProp.Substring(index, commIndex);
                                }
                                else
                                {
                                    // Without a '(' in the caption, DeviceID is the only source
                                    // for the port name.
                                    portNameSection = port.GetPropertyValue("DeviceID")?.ToString();
                                }

                                // A name without an uppercase "COM" is skipped here without a
                                // warning.
                                if (portNameSection == null || !portNameSection.Contains("COM")) continue;

                                var pnpDeviceId = port.GetPropertyValue("PNPDeviceID")?.ToString();

                                bool isBluetooth = false;

                                // A BTHENUM PNP id is enough to mark the port as Bluetooth; only
                                // otherwise are the text properties scanned.
                                if (pnpDeviceId != null && pnpDeviceId.Contains("BTHENUM"))
                                {
                                    isBluetooth = true;
                                }
                                else
                                {
                                    foreach (var prop in port.Properties)
                                    {
                                        // if we see the name, description, or caption property and it contains "bluetooth" mark it accordingly.
                                        if (prop.Name == "Name" || prop.Name == "Description" || prop.Name == "Caption")
                                        {
                                            // A null value throws here and lands in the catch
                                            // below, which drops this device.
                                            var propertyText = port.GetPropertyValue(prop.Name).ToString();
                                            if (propertyText.ToLower().Contains("bluetooth"))
                                            {
                                                isBluetooth = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (string.IsNullOrEmpty(portNameSection) || !portNameSection.ToUpperInvariant().Contains("COM"))
                                {
                                    logger.WarnFormatted($"Port '{{0}}' was not a valid name", portNameSection);
                                    continue;
                                }

                                // For Bluetooth ports the stored DeviceId becomes the 12-character
                                // endpoint id when one can be cut out, which is what IsMatch later
                                // compares against; otherwise the full PNP id is kept.
                                if (isBluetooth)
                                {
                                    hasBluetoothPorts = true;
                                    var id = GetEndpointId(pnpDeviceId);
                                    if (!string.IsNullOrEmpty(id))
                                        pnpDeviceId = id;
                                }

                                logger.Debug("Found COM port " + portNameSection + ". Name: " + descriptionProp + " ID: " + pnpDeviceId); 

                                // PortName is trimmed, while DisplayName keeps the whole caption
                                // so PopulateBluetoothFriendlyNames can test it later.
                                portInfo.Add(new SerialPortInfo
                                {
                                    IsBluetoothSerial = isBluetooth, 
                                    PortName = portNameSection.Trim(),
                                    DisplayName = descriptionProp,
                                    DeviceId = pnpDeviceId
                                });
                            }
                        }
                        catch (Exception exc)
                        {
                            // Any failure on one device is logged as a warning and only that
                            // device is left out of the result.
                            logger.Warn("An error occurred while discovering serial devices.", exc);
                        }
                    }
                }
            }, cancellationToken);

            // Catches a cancellation that arrived after the worker had already finished its loop.
            cancellationToken.ThrowIfCancellationRequested(); // in case it's cancelled

            if (hasBluetoothPorts)
            {
                logger.Debug($"Detected {portInfo.Count} com ports after {timer.ElapsedMilliseconds} ms");
                timer.Restart();

                // If the name lookup fails, the error is logged and the ports are still returned
                // with their caption names.
                try
                {
                    PopulateBluetoothFriendlyNames(portInfo, logger);
                    logger.Debug($"Finished bluetooth port info fetch after {timer.ElapsedMilliseconds} ms");
                }
                catch (Exception error)
                {
                    logger.Error(error.Message, error);
                }
            }
            
            return portInfo;
        }

        /// <summary>
        /// Takes the 12 characters just before the last '_'. With the '_' at index 40, portId is 28
        /// and the slice covers indices 28 to 39. A missing '_' gives -13, and a '_' within the
        /// first 12 characters gives 0 or less; both return null, as does a slice containing
        /// "00000".
        /// </summary>
        private static string GetEndpointId(string pnpId)
        {
            var portId = pnpId.LastIndexOf("_", StringComparison.Ordinal) - 12; // 12 is the length of the known ID we're looking for
            if (portId > 0)
            {
                var id = pnpId.Substring(portId, 12);
                if (!id.Contains("00000") && (id.Length > 10 && id.Length < 19))
                    return id;
            }

            return null;
        }

        /// <summary>
        /// Tries three rules in turn: the text after the last '_' in pnpId appearing in the port's
        /// DeviceId, pnpId containing DeviceId, or DeviceId containing pnpId, all ignoring case.
        /// </summary>
        private static bool IsMatch(SerialPortInfo serialPortInfo, string pnpId)
        {
            if (pnpId == null) return false;
            if (serialPortInfo.DeviceId == null) return false;

            // have seen the endpoint ID appended to the end of the BTHENUM pnpid
            var underscore = pnpId.LastIndexOf("_", StringComparison.OrdinalIgnoreCase);
            if (underscore > 0)
            {
                // For "X_ABCDEF123456" the '_' is at 1, so the slice starts at 2 with length 12
                // and gives "ABCDEF123456", which passes the 11 to 18 length window.
                var possibleId = pnpId.Substring(underscore+1, pnpId.Length - underscore-1);
                if (serialPortInfo.DeviceId.ContainsIgnoreCase(possibleId) && 
                        !possibleId.ContainsIgnoreCase("00000") && 
                            possibleId.Length > 10 && possibleId.Length < 19)
                    return true;
            }
            
            // have seen the pnp id in the port deviceid
            if (pnpId.ContainsIgnoreCase(serialPortInfo.DeviceId))
                return true;
            
            // have seen the deviceid found within the pnp id
            if (serialPortInfo.DeviceId.ContainsIgnoreCase(pnpId))
                return true;
            

            return false;
        }
        
        /// <summary>
        /// Changes DisplayName on the items in place; the read-only collection type limits the
        /// list, not the SerialPortInfo objects in it.
        /// </summary>
        private static void PopulateBluetoothFriendlyNames(IReadOnlyCollection<SerialPortInfo> comPortNames, ILogger logger)
        {
            // Bluetooth device class
            const string classGuid = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";

            var query = new ObjectQuery($"SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{classGuid}\"");

            using (var searcher = new ManagementObjectSearcher(query))
            using (var coll = searcher.Get())
            {
                foreach (var device in coll)
                {
                    try
                    {
                        string pnpId;
                        using (var bluetoothDevice = (ManagementObject) device)
                        {
                            // A missing PNPDeviceID or Caption throws here; the catch logs only
                            // the message and moves on to the next Bluetooth device.
                            pnpId = bluetoothDevice.GetPropertyValue("PNPDeviceID").ToString();
                            var name = bluetoothDevice.GetPropertyValue("Caption").ToString();

                            logger.Debug($"Bluetooth device: {name} ID: {pnpId}");

                            // Only the first matching port is renamed for each Bluetooth device;
                            // ports with no DeviceId never match.
                            var existing = comPortNames
                                .Where(p => p.DeviceId != null)
                                .FirstOrDefault(p => IsMatch(p, pnpId)
                                );

                            if (existing != null)
                            {
                                // A caption containing "geode" in any case is kept as it is.
                                if (existing.DisplayName != null && existing.DisplayName.ToLowerInvariant().Contains("geode"))
                                {
                                    logger.Debug($"Device name {existing.PortName} already was considered a geode so it will not use name {name}");
                                    continue;
                                }

                                // A device named "Headset" on port "COM5" gives the display name
                                // "Headset (COM5)".
                                existing.DisplayName = name + " (" + existing.PortName + ")";
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Ordinal containment ignoring case; a null text contains nothing.
        /// </summary>
        private static bool ContainsIgnoreCase(this string text, string value) =>
            text != null && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
