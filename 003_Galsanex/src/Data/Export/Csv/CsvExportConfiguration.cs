using System;
using Galsanex.ViewModel.ReportWizard;

namespace Galsanex.Data.Export.Csv;

/// <summary>
/// Configuration details for a CSV export operation.
/// </summary>
public record CsvExportConfiguration(CsvExportFormat Format,
                                     CsvDelimiter Delimiter,
                                     CsvPointExportDescriptor? Descriptor,
                                     String StartGeometrySuffix,
                                     String EndGeometrySuffix,
                                     String CloseGeometrySuffix)
{
    /// <summary>
    /// Whether a dot is used as the decimal separator.
    /// </summary>
    public Boolean? UseDotDecimalSeparator { get; init; }
    
    /// <summary>
    /// The default string to use for the start of a geometry in column data.
    /// </summary>
    public const String DefaultStartSuffix = "S";

    /// <summary>
    /// The default string to use for the end of a geometry in column data.
    /// </summary>
    public const String DefaultEndSuffix = "E";

    /// <summary>
    /// The default string to use for closed geometries.
    /// </summary>
    public const String DefaultCloseSuffix = "CLS";

    /// <summary>
    /// Loads a <see cref="CsvExportConfiguration"/> from the provided string.
    /// </summary>
    /// <param name="serialized">The string provided from <see cref="Serialize"/>.</param>
    /// <returns>Returns a configuration or null if the input is empty.</returns>
    public static CsvExportConfiguration? Deserialize(String serialized) =>
        !String.IsNullOrEmpty(serialized)
            ? Newtonsoft.Json.JsonConvert.DeserializeObject<CsvExportConfiguration>(serialized)
            : null;

    /// <summary>
    /// Serializes a <see cref="CsvExportConfiguration"/> to a string.
    /// </summary>
    /// <returns>Returns a serialized instance of this configuration.</returns>
    public String Serialize() => Newtonsoft.Json.JsonConvert.SerializeObject(this);

    /// <summary>
    /// Instantiates the default options for a CSV export.
    /// </summary>
    /// <returns>Returns the default CSV export configuration.</returns>
    public static CsvExportConfiguration GetDefault()
    {
        // Each call builds a new instance, so callers can modify their copy with "with" without
        // affecting later defaults. UseDotDecimalSeparator is not set here and stays null. The
        // suffixes come from the constants above. Changing those constants affects only
        // configurations created from this default. A configuration saved earlier keeps the suffix
        // strings it was serialized with.
        return new CsvExportConfiguration(CsvExportFormat.AllColumns,
                                           CsvDelimiter.Comma,
                                           CsvPointExportDescriptor.RecordName,
                                           DefaultStartSuffix,
                                           DefaultEndSuffix,
                                           DefaultCloseSuffix);
    }
}
