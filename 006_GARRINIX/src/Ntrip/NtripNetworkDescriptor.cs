/*
 * Parses one NET line of an NTRIP source table into a network record, reading each field from a
 * fixed semicolon-separated position.
 */
using System;

using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
    public class NtripNetworkDescriptor
    {
        public string Identifier { get; set; }
        public string Operator { get; set; }
        public NTripAuthenticationType Authentication { get; set; }
        public bool Fee { get; set; }
        public string WebNet { get; set; }
        public string WebStr { get; set; }
        public string WebReg { get; set; }
        public string Misc { get; set; }

        public static NtripNetworkDescriptor FromString(string descriptor)
        {
            // Positions 1 to 7 are read directly, so a line with fewer than eight parts throws
            // IndexOutOfRangeException; NtripSourceTable.FromString catches and logs it. The NET
            // tag is matched case-insensitively.
            var parts = descriptor.Split(';');
            if (parts[0].ToUpper() != "NET")
            {
                throw new ArgumentException(Resources.NtripCasterInvalid);
            }

            var networkDescriptor = new NtripNetworkDescriptor
            {
                Identifier = parts[1],
                Operator = parts[2],
                Authentication = NtripUtil.GetAuthenticationTypeFromString(parts[3]),
                Fee = NtripUtil.GetFeeRequiredFromString(parts[4]),
                WebNet = parts[5],
                WebStr = parts[6],
                WebReg = parts[7],
                Misc = parts.Length > 8 ? parts[parts.Length - 1] : null
            };

            return networkDescriptor;
        }
    }
}
