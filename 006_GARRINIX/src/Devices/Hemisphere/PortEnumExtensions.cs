/*
 * Helpers that work out the port label carried by jshow ASC lines and whether a reply line belongs
 * to the port being configured.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
    public static class PortEnumExtensions
    {
        public static List<Port> PortList = Enum.GetValues(typeof(Port)).Cast<Port>().ToList();

        /// <summary>
        /// Returns OTHER only when a connected port is known, differs from port, and neither port
        /// is PORTU; otherwise returns the port's own name, as happens when connectedPort is null.
        /// </summary>
        public static string GetOtherPortString(this Port port, Port? connectedPort)
        {
            if (connectedPort.HasValue && port != connectedPort.Value && connectedPort.Value != Port.PORTU && port != Port.PORTU)
            {
                return "OTHER";
            }

            return port.ToString();
        }

        /// <summary>
        /// Off the connected port, a line matches only if its third field equals the label; on the
        /// connected port, only lines with at most two fields match.
        /// </summary>
        public static bool IsJshowDataFromSelectedPort(this HemisphereReceiver hemisphere, JshowResponse reply, string selectedPort)
        {
            if (!hemisphere.IsConfiguringConnectedPort)
            {
                return reply.Data.Count > 2 && reply.Data[2] == selectedPort;
            }

            return reply.Data.Count <= 2;
        }
    }
}
