/*
 * Chooses a parser by file extension, matched in lower case without the dot, so '.ISG' and 'isg'
 * both reach the single ISG entry. The spatial reference directory is resolved from the IoC
 * container on the first ISG parse, not at load.
 */
using Galsanex.Data.Geoids.ISG;
using Microsoft.Extensions.Logging;
using GARRINIX.CoordinateSystems; using Galsanex.Data;

namespace Galsanex.Data.Geoids
{
    public static class GeoidParser
    {
        private static readonly Lazy<ISpatialReferenceDirectory> SpatialReferenceDirectory = new(
            global::System.Mvvm.Current.Ioc.Get<ISpatialReferenceDirectory>);

        /// <summary>
        /// Keys are stored lower-case and dotless; adding an entry here also extends
        /// SupportedExtensions.
        /// </summary>
        private static readonly Dictionary<string, Func<string, ILogger?, Task<IGeoid>>> ExtensionToParsingMethods = new()
        {
            { "isg", async (string filePath, ILogger? logger) => await IsgGeoid.ParseAsync(filePath, SpatialReferenceDirectory.Value, logger) },
        };

        public static IReadOnlyCollection<string> SupportedExtensions => ExtensionToParsingMethods.Keys;

        public static bool IsExtensionSupported(string extension)
        {
            return SupportedExtensions.Contains(extension.TrimStart('.').ToLower());
        }

        public static string GetPrintedSupportedExtensions()
        {
            return string.Join(",", SupportedExtensions);
        }

        public static async Task<IGeoid> ParseAsync(string filePath, ILogger? logger)
        {
            string extension = Path.GetExtension(filePath).TrimStart('.').ToLower();
            if (ExtensionToParsingMethods.TryGetValue(extension, out Func<string, ILogger?, Task<IGeoid>>? parseMethod))
            {
                return await parseMethod(filePath, logger);
            }

            // GetDownloadedGeoidsAsync avoids this by checking IsExtensionSupported first.
            throw new NotSupportedException($"Geoid with extension {extension} is not supported.");
        }
    }
}
