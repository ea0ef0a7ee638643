namespace Galsanex.Data.Geoids.ISG;

/// <summary>
/// Parses ISG geoid files and evaluates geoid height at a latitude and longitude.
/// </summary>
internal interface IIsgParser
{
    Task<IsgGeoid> ParseAsync(string geoidFilePath);
    /// <summary>
    /// Expects a geoid already parsed through ParseAsync.
    /// </summary>
    Task<double> EvaluateHeightAsync(double latitude, double longitude);

    /// <summary>
    /// Splits the parsed geoid grid into multiple smaller .isg files,
    /// each staying under the provided maximum file size.
    /// </summary>
    /// <param name="maxFileSizeBytes">
    /// The maximum allowed size (in bytes) for each split file.
    /// </param>
    /// <param name="outputDirectory"> 
    /// The directory where the split files should be written.
    /// </param> <param name="deleteOriginalGeoid">
    /// Indicates whether to delete the original .isg file after splitting.
    /// </param>
    /// <returns>
    /// A task that returns the list of file paths of the
    /// generated (split) .isg files. If no splitting was needed,
    /// the returned list will contain only the path of the file in the output directory.
    /// </returns>
    Task<List<string>> SplitGeoidAsync(long maxFileSizeBytes, string outputDirectory, bool deleteOriginalGeoid);
}
