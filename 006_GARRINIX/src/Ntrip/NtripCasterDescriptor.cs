using System;
using System.Globalization;

namespace GARRINIX.Ntrip;

/// <summary>
/// One caster (CAS) entry from an NTRIP source table.
/// </summary>
public class NtripCasterDescriptor
{
    public string Host { get; set; }

    public int Port { get; set; }

    public string Identifier { get; set; }

    public string Operator { get; set; }

    public bool NmeaSupport { get; set; }

    public string Country { get; set; }

    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public string FallbackHost { get; set; }

    public int FallbackPort { get; set; }

    public string Misc { get; set; }

    /// <summary>
    /// Converts a NTRIP caster descriptor from a semicolon-delimitted string to an instance of this class.
    /// </summary>
    /// <param name="descriptor">The descriptor string.</param>
    /// <returns>A <see cref="NtripCasterDescriptor"/> object containing the information in <paramref name="descriptor"/>.</returns>
    /// <exception cref="System.ArgumentException">Thrown if <paramref name="descriptor"/> doesn't begin with "CAS".</exception>
    public static NtripCasterDescriptor FromString(string descriptor)
    {
        // Fields follow the CAS order: type, host, port, identifier, operator, NMEA flag, country,
        // latitude, longitude, then optional fallback host, fallback port and misc.
        string[] parts = descriptor.Split(';');
        // Inputs with fewer than nine fields throw IndexOutOfRangeException; a bad number throws
        // FormatException.
        if (parts[0].ToUpper() != "CAS")
        {
            throw new ArgumentException("Input string is not a valid NTRIP caster descriptor.");
        }

        // Coordinates use the invariant culture, so "52.5" parses the same on any locale. Ports
        // use the current culture.
        NtripCasterDescriptor result = new()
        {
            Host = parts[1],
            Port = int.Parse(parts[2]),
            Identifier = parts[3],
            Operator = parts[4],
            NmeaSupport = NtripUtil.GetNmeaSupportFromString(parts[5]),
            Country = parts[6],
            Latitude = double.Parse(parts[7], CultureInfo.InvariantCulture),
            Longitude = double.Parse(parts[8], CultureInfo.InvariantCulture),
            FallbackHost = HasStringContent(parts, 9) ? parts[9] : null,
            FallbackPort = HasStringContent(parts, 10) ? int.Parse(parts[10]) : 0,
            Misc = HasStringContent(parts, 11) ? parts[parts.Length - 1] : null
        };
        return result;
    }

    /// <summary>
    /// True only when the field exists and is not blank; for example an empty fallback port gives
    /// 0.
    /// </summary>
    private static bool HasStringContent(string[] parts, int location)
    {
        return parts.Length > location && !string.IsNullOrWhiteSpace(parts[location]);
    }
}
