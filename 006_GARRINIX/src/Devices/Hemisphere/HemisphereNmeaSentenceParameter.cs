/*
 * Builds a checkbox for one NMEA sentence type. It sets the display name to the sentence's
 * three-letter code, takes the description from the localized resources, and keeps the sentence
 * value in Message.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere;

public class HemisphereNmeaSentenceParameter : CheckboxConfigurationParameter
{
    /// <summary>
    /// The sentence value passed to the constructor; it is set once and cannot change afterwards.
    /// </summary>
    public HemisphereNmeaSentences Message { get; }

    public HemisphereNmeaSentenceParameter(ReceiverConfiguration parent, HemisphereNmeaSentences value)
    {
        Message = value;
        // Every supported sentence needs its own case; any HemisphereNmeaSentences member not
        // listed here falls to the default and makes the constructor throw
        // ArgumentOutOfRangeException, so no parameter is created for it.
        switch (value)
        {
            case HemisphereNmeaSentences.Dtm:
                DisplayName = "DTM";
                Description = Resources.DatumReferenceNmeaMessage;
                break;
            case HemisphereNmeaSentences.Gbs:
                DisplayName = "GBS";
                Description = Resources.GBSNMMEADescription;
                break;
            case HemisphereNmeaSentences.Gga:
                DisplayName = "GGA";
                Description = Resources.GGANmeaDescription;
                break;
            case HemisphereNmeaSentences.Gll:
                DisplayName = "GLL";
                Description = Resources.GllNmeaDescription;
                break;
            case HemisphereNmeaSentences.Gns:
                DisplayName = "GNS";
                Description = Resources.GnsNmeaDescription;
                break;
            case HemisphereNmeaSentences.Grs:
                DisplayName = "GRS";
                Description = Resources.GrsNmeaDescription;
                break;
            case HemisphereNmeaSentences.Gsa:
                DisplayName = "GSA";
                Description = Resources.GSANmeaDescription;
                break;
            case HemisphereNmeaSentences.Gst:
                DisplayName = "GST";
                Description = Resources.GSTNmeaDescription;
                break;
            case HemisphereNmeaSentences.Gsv:
                DisplayName = "GSV";
                Description = Resources.GSVNmeaDescription;
                break;
            // D1 is shown as RD1 and, unlike the other cases, gets a fixed English description
            // instead of a resource string.
            case HemisphereNmeaSentences.D1:
                DisplayName = "RD1";
                Description = "Corrections diagnostic message output";
                break;
            case HemisphereNmeaSentences.Rmc:
                DisplayName = "RMC";
                Description = Resources.RMCNmeaDescription;
                break;
            case HemisphereNmeaSentences.Rre:
                DisplayName = "RRE";
                Description = Resources.RRENmeaDescription;
                break;
            case HemisphereNmeaSentences.Vtg:
                DisplayName = "VTG";
                Description = Resources.VTGNmeaDescription;
                break;
            case HemisphereNmeaSentences.Zda:
                DisplayName = "ZDA";
                Description = Resources.ZDANmeaDescription;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(value), value, null);
        }
    }
}
