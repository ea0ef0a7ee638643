using System.Text.RegularExpressions;
using GARRINIX.Positioning;

namespace GARRINIX.Devices;

public static class ReceiverDetectionHelper
{
  private static readonly Regex GeodeDeviceIdRegex = new("vid_1735", RegexOptions.Compiled | RegexOptions.IgnoreCase);
  /// <summary>
  /// Matches "gnss rcvr" with or without spaces, "geode" or "hemisphere", case-insensitively.
  /// </summary>
  private static readonly Regex GeodeDeviceNameRegex = new(@"gnss(\s+)?rcvr|geode|hemisphere", RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase);

  /// <summary>
  /// Checks device ID, port name and display name in turn; the first match wins.
  /// </summary>
  public static bool IsGeode(SerialPortInfo portInfo)
  {
    if (portInfo is null)
    {
      return false;
    }

    if (IsGeode(portInfo.DeviceId))
    {
      return true;
    }

    if (IsGeode(portInfo.PortName))
    {
      return true;
    }

    if (IsGeode(portInfo.DisplayName))
    {
      return true;
    }

    return false;
  }

  public static bool IsGeode(string hint)
  {
    if (!string.IsNullOrEmpty(hint))
    {
      // VID_1735 is unique to Hemisphere's Geode GNSS Receiver
      // Names are used on older devices, that do not have an external processor for USB so they cannot have a unique PID
      if (GeodeDeviceIdRegex.IsMatch(hint) || GeodeDeviceNameRegex.IsMatch(hint))
      {
        return true;
      }
    }

    return false;
  }
}
