/*
 * Parses one STR line of an NTRIP source table into a stream record. Fields are read by their
 * semicolon-separated position, and a short line yields null fields instead of an error.
 */
using System;
using System.Globalization;

namespace GARRINIX.Ntrip
{
    public class NtripStreamDescriptor
    {
        public string MountPoint { get; set; }
        public string Identifier { get; set; }
        public string Format { get; set; }
        public string FormatDetails { get; set; }
        public string Carrier { get; set; }
        public string NavSystem { get; set; }
        public string Network { get; set; }
        public string Country { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public bool NmeaRequired { get; set; }
        public string Solution { get; set; }
        public string Generator { get; set; }
        public string CompressionAlgorithm { get; set; }
        public string Authentication { get; set; }
        public string Fee { get; set; }
        public string Bitrate { get; set; }
        public string Misc { get; set; }

        public static NtripStreamDescriptor FromString(string descriptor)
        {
            var parts = descriptor.Split(';');
            if (parts[0].ToUpper() != "STR")
            {
                throw new ArgumentException("Input string is not a valid NTRIP stream descriptor.");
            }

            try
            {
                var streamDescriptor = new NtripStreamDescriptor();
                streamDescriptor.MountPoint = TryGetPart(parts, 1);
                streamDescriptor.Identifier = TryGetPart(parts, 2);
                streamDescriptor.Format = TryGetPart(parts, 3);
                streamDescriptor.FormatDetails = TryGetPart(parts, 4);
                streamDescriptor.Carrier = TryGetPart(parts, 5);
                streamDescriptor.NavSystem = TryGetPart(parts, 6);
                streamDescriptor.Network = TryGetPart(parts, 7);
                streamDescriptor.Country = TryGetPart(parts, 8);
                // If part 9 is not a number, it is taken as an extra field before latitude, and
                // every later field shifts by one. For example, a part 9 of 50.1 gives offset 0
                // and latitude from part 9, while a text or missing part 9 gives offset 1 and
                // latitude from part 10.
                var offset = decimal.TryParse(TryGetPart(parts, 9), NumberStyles.Number, CultureInfo.InvariantCulture, out _) ? 0 : 1;

                streamDescriptor.Latitude = TryGetPart(parts, 9 + offset);
                streamDescriptor.Longitude = TryGetPart(parts, 10 + offset);
                // A missing field counts as "0" when converted to the NMEA flag.
                streamDescriptor.NmeaRequired = NtripUtil.GetNmeaRequiredFromString(TryGetPart(parts, 11 + offset) ?? "0");
                streamDescriptor.Solution = TryGetPart(parts, 12 + offset);
                streamDescriptor.Generator = TryGetPart(parts, 13 + offset);
                streamDescriptor.CompressionAlgorithm = TryGetPart(parts, 14 + offset);
                streamDescriptor.Authentication = TryGetPart(parts, 15 + offset);
                streamDescriptor.Fee = TryGetPart(parts, 16 + offset);
                streamDescriptor.Bitrate = TryGetPart(parts, 17 + offset);
                // Misc is the last part only when the line has more than 18 + offset parts; for
                // example, 19 parts with offset 0 give parts[18].
                streamDescriptor.Misc = parts.Length > 18 + offset ? TryGetPart(parts, parts.Length - 1) : null;

                return streamDescriptor;
            }
            catch (Exception ex)
            {
                // Any failure while filling the fields is rethrown as ArgumentException, which
                // NtripSourceTable.FromString logs before skipping the line.
                throw new ArgumentException("Input string is not a valid NTRIP stream descriptor.", ex);
            }
        }

        /// <summary>
        /// Returns null past the end instead of throwing, which leaves the remaining fields of a
        /// short line null.
        /// </summary>
        private static string TryGetPart(string[] parts, int index)
        {
            if (index >= parts.Length)
            {
                return null;
            }

            return parts[index];
        }
    }
}
