namespace GARRINIX.Devices.Hemisphere;

/// <summary>
/// Provides easy access to all HemisphereCommands
/// </summary>
public static class HemisphereCommands
{
    /// <summary>
    /// Gets a list of available GBS Commands
    /// </summary>
    public static GbsCommand GbsCommand => new();

    /// <summary>
    /// Gets a list of available GGA Commands
    /// </summary>
    public static GgaCommand GgaCommand => new();

    /// <summary>
    /// Gets a list of available GLL Commands
    /// </summary>
    public static GllCommand GllCommand => new();

    /// <summary>
    /// Gets a list of available GNS Commands
    /// </summary>
    public static GnsCommand GnsCommand => new();

    /// <summary>
    /// Gets a list of available GSA Commands
    /// </summary>
    public static GsaCommand GsaCommand => new();

    /// <summary>
    /// Gets a list of available GSV Commands
    /// </summary>
    public static GsvCommand GsvCommand => new();

    /// <summary>
    /// Gets a list of available
    /// <see cref="JBaudCommand"/> Commands
    /// </summary>
    public static JBaudCommand JBaud => new();

    /// <summary>
    /// Gets a list of available
    /// <see cref="JDiffCommand"/> Commands
    /// </summary>
    public static JDiffCommand JDiffCommand => new();

    /// <summary>
    /// Gets a list of available JMask Commands
    /// <see cref="JMaskCommand"/>
    /// </summary>
    public static JMaskCommand JMask => new();

    /// <summary>
    /// Gets a list of available
    /// <see cref="JResetCommand"/>
    /// Commands
    /// </summary>
    public static JResetCommand JReset => new();

    /// <summary>
    /// Gets a list of available <see cref="JSaveCommand"/> Commands
    /// </summary>
    public static JSaveCommand JSave => new JSaveCommand();

    /// <summary>
    /// Gets a list of available <see cref="JshowCommand"/> Commands
    /// </summary>
    public static JshowCommand Jshow => new();

    /// <summary>
    /// Gets a list of available <see cref="JtCommand"/> Commands
    /// </summary>
    public static JtCommand JtCommand => new();

    /// <summary>
    /// Gets a list of available <see cref="JWaasPrnCommand"/> Commands
    /// </summary>
    public static JWaasPrnCommand JWaasPrn => new();

    /// <summary>
    /// Gets a list of available <see cref="LogAlmanacDataCommand"/>
    /// </summary>
    public static LogAlmanacDataCommand LogAlmanacDataCommand => new();

    /// <summary>
    /// Gets a list of available <see cref="NmeaPrecisionCommand"/> Commands.
    /// </summary>
    public static NmeaPrecisionCommand NmeaPrecision => new(8);

    /// <summary>
    /// Gets a list of available <see cref="NmeaPrecisionCommand"/> Commands.
    /// </summary>
    public static NmeaPrecisionCommand NmeaPrecisionQuery => new(true);

    /// <summary>
    /// Gets a list of available <see cref="ReceiverInfoCommand"/> Commands.
    /// </summary>
    public static ReceiverInfoCommand ReceiverInfo => new();

    /// <summary>
    /// Gets a list of available <see cref="RmcCommand"/> Commands.
    /// </summary>
    public static RmcCommand RmcCommand => new();

    /// <summary>
    /// Gets a list of available <see cref="VtgCommand"/> Commands.
    /// </summary>
    public static VtgCommand VtgCommand => new();

    /// <summary>
    /// Gets a list of available <see cref="ZdaCommand"/> Commands.
    /// </summary>
    public static ZdaCommand ZdaCommand => new();

    /// <summary>
    /// Builds a new command from the given message on every call.
    /// </summary>
    public static JAtlasLimitCommand JAtlasLimit(string message)
    {
        return new JAtlasLimitCommand(message);
    }

    /// <summary>
    /// Returns a <see cref="JkCommand"/>
    /// which returns either basic Atlas Only Subscription Statuses or  when
    /// used with a signal receiver, a confirmation of each individual activation schemes.
    /// </summary>
    public static JkCommand JkCommand(string additionalInfo = "", string fixedResponse = null)
    {
        // An empty additionalInfo calls the single-argument constructor with null, and
        // fixedResponse is then ignored.
        return additionalInfo == "" ? new(null) : new JkCommand(additionalInfo, fixedResponse);
    }

    /// <summary>
    /// Returns a <see cref="JkShowCommand"/>
    /// which returns either basic Atlas Only Indicator or all of the activation and temporary
    /// subscription indicators.
    /// </summary>
    public static JkShowCommand JkShowCommand(string additionalInfo = "", string fixedResponse = null)
    {
        // Same rule as JkCommand: an empty additionalInfo drops fixedResponse.
        return additionalInfo == "" ? new(null) : new JkShowCommand(additionalInfo, fixedResponse);
    }
}
