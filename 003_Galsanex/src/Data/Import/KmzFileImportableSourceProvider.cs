using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.IO; using DorneBex.Core.IO;
using Galsanex.Ioc;
using Galsanex.Services;

namespace Galsanex.Data.Import
{
    /// <summary>
    ///     Extracts the contents of a KMZ file and provides the extracted KML file as KML.
    /// </summary>
    /// <remarks>
    ///     This currently doesn't support external image references and other nested content.
    /// </remarks>
    public sealed class KmzFileImportableSourceProvider : IDisposable, IImportableSourceProvider
    {
        private readonly ILoggerProvider _loggerProvider;
        private readonly IImportableSourceProvider _singleKmlSourceProvider;
        private readonly TempDirectory _unzippedDirectory;

        /// <summary>
        /// The single KML provider is optional; when null, sources are the KML files found in the
        /// extracted folder.
        /// </summary>
        private KmzFileImportableSourceProvider(FilePath filePath, TempDirectory unzippedDirectory, ILoggerProvider loggerProvider, IImportableSourceProvider singleKmlSourceProvider = null)
        {
            FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
            _unzippedDirectory = unzippedDirectory ?? throw new ArgumentNullException(nameof(unzippedDirectory));
            _loggerProvider = loggerProvider;
            _singleKmlSourceProvider = singleKmlSourceProvider;

            // Has to go below the nullcheck of everything above
            Files = GetSupportedFileTypes(unzippedDirectory.Directory)
                .Select(f => new FilePath(f))
                .ToList();

            Options = new ImportOptions
            {
                Nesting = ImportNesting.TopLevelOnly
            };
            // When exactly one KML was found its own source list is used; otherwise each extracted
            // KML file name becomes a source.
            Sources = singleKmlSourceProvider?.Sources ?? Files.Select(f => f.Name).ToList();
            Name = filePath.Name;
        }

        public FilePath FilePath { get; }

        public IReadOnlyList<FilePath> Files { get; }

        public void Dispose()
        {
            // The temporary folder, and everything extracted into it, is removed here.
            _unzippedDirectory?.Dispose();
        }

        public ImportOptions Options { get; }

        /// <summary>
        ///     The name of the provider.
        /// </summary>
        public string Name { get; }

        public IReadOnlyList<string> Sources { get; }

        public async Task<IImportableSource> GetSource(string name)
        {
            // With a single KML the name is passed straight through to that provider, so lookups
            // by file name do not apply.
            if (_singleKmlSourceProvider != null)
            {
                return await _singleKmlSourceProvider.GetSource(name)
                    .ConfigureAwait(false);
            }

            // Matches either the full file name or the name without extension, ignoring case, and
            // takes the first match.
            var file = Files.FirstOrDefault(f => f.Name.EqualsIgnoreCase(name) || f.NameWithoutExtension.EqualsIgnoreCase(name));
            if (file == null)
            {
                throw new ArgumentException("The source could not be found");
            }

            // A new KML provider is built on every call; the KMZ path is passed so the source
            // still points at the archive the user chose.
            IImportableSourceProvider kmlProvider = await KmlImportableSourceProvider.Create(file, _loggerProvider.GetLogger(typeof(KmlImportableSourceProvider)), FilePath);
            if (kmlProvider is IImportableSource source)
            {
                // This combines the provider and source because we want to be able
                // to reference the provider properties (e.g. fields) the outside this method
                return new CombinedImportableSourceAndProvider(kmlProvider, source);
            }

            if (kmlProvider.Sources.Count == 1)
            {
                // This allows us to use the outside source in place of the inside source
                return await kmlProvider.GetSource(kmlProvider.Sources[0])
                    .ConfigureAwait(false);
            }

            // With several or no inner sources the provider is still returned, wrapped around an
            // empty source named after it.
            return new CombinedImportableSourceAndProvider(
                kmlProvider,
                new EmptyImportableSource(new ImportableSourceDescriptor(kmlProvider.Name, kmlProvider.Name, string.Empty))
            );
        }

        public static async Task<KmzFileImportableSourceProvider> Extract(FilePath filePath, ILoggerProvider loggerProvider)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            if (!filePath.Exists)
            {
                throw new FileNotFoundException("The file does not seem to exist", filePath.FullPath);
            }

            // The folder is owned by the returned provider and deleted when it is disposed; on any
            // failure before that it is deleted here.
            var directory = TempDirectory.Create();
            try
            {
                // Extraction runs on a worker thread because it is blocking disk work.
                await Task.Run(() => ZipFile.ExtractToDirectory(filePath, directory.Directory))
                    .ConfigureAwait(false);

                // Most KMZ files contain extra images or styling... but it should be reasonable to assume the KMZ only contains one valid KML
                var supportedFiles = GetSupportedFileTypes(directory.Directory).ToList();
                // Only a single KML gets a provider created up front; with zero or several, each
                // file is opened later through GetSource.
                if (supportedFiles.Count == 1)
                {
                    var provider = await KmlImportableSourceProvider.Create(new FilePath(supportedFiles[0]), loggerProvider.GetLogger(typeof(KmlImportableSourceProvider)), filePath);
                    return new KmzFileImportableSourceProvider(filePath, directory, loggerProvider, provider);
                }

                return new KmzFileImportableSourceProvider(filePath, directory, loggerProvider);
            }
            catch
            {
                directory.Dispose();
                throw;
            }
        }

        private static IEnumerable<string> GetSupportedFileTypes(DirectoryPath directory)
        {
            // Only the top level of the extracted folder is searched, and only files with a KML
            // extension count.
            return directory.GetFiles()
                .Where(f => FilePickerFilter.MatchesAnyExtension(f, FilePickerFilter.Kml)).Select(f => (string)f);
        }
    }
}
