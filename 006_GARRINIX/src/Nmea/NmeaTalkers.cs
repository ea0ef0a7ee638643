/*
 * Converts between the NmeaTalker enum and the two-letter talker ids in both directions, and
 * throws for any value outside the five listed.
 */
using System;

namespace GARRINIX.Nmea
{
    public static class NmeaTalkers
    {
        public const string Gp = "GP";
        public const string Gn = "GN";
        public const string Gl = "GL";
        public const string Ga = "GA";
        public const string Gb = "GB";

        /// <summary>
        /// For each of the five ids, AsString(FromString(x)) returns x in upper case.
        /// </summary>
        public static string AsString(this NmeaTalker talker)
        {
            return talker switch
            {
                       NmeaTalker.Gp => Gp,
                       NmeaTalker.Gn => Gn,
                       NmeaTalker.Gl => Gl,
                       NmeaTalker.Ga => Ga,
                       NmeaTalker.Gb => Gb,
                       _ => throw new ArgumentOutOfRangeException(nameof(talker), talker, null)
                   };
        }

        public static NmeaTalker FromString(string talkerId)
        {
            if (string.IsNullOrWhiteSpace(talkerId))
            {
                // Null, empty or whitespace input is rejected with ArgumentOutOfRangeException,
                // not ArgumentNullException.
                throw new ArgumentOutOfRangeException(nameof(talkerId));
            }

            // The match ignores case, so "gn" gives NmeaTalker.Gn. Surrounding spaces are not
            // trimmed, so " GN" throws.
            return talkerId.ToUpperInvariant() switch
            {
                       Gp => NmeaTalker.Gp,
                       Gn => NmeaTalker.Gn,
                       Gl => NmeaTalker.Gl,
                       Ga => NmeaTalker.Ga,
                       Gb => NmeaTalker.Gb,
                       _ => throw new ArgumentOutOfRangeException(nameof(talkerId))
                   };
        }
    }
}
