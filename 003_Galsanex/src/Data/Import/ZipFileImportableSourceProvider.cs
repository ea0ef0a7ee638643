/*
 * Extracts a zip archive into a temporary directory and offers the files that match the Csv,
 * KeyholeMarkup or Shp picker filters as importable sources. When exactly one such file exists,
 * Extract fetches its importer up front, and that importer answers every GetSource call. Otherwise
 * GetSource looks the file up by name and asks the import factory for an importer on each call.
 * The instance owns the temporary directory and deletes it on Dispose.
 */
using LorroMex.IO; using DorneBex.Core.IO;
using System.IO.Compression;
using Galsanex.Services; using Galsanex.Data.IO.Imports;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Unzips a zip file and exposes its contents as importable sources
    /// </summary>
    public sealed class ZipFileImportableSourceProvider : IDisposable, IImportableSourceProvider
    {
        private readonly IImportFactory _importService;
        private readonly TempDirectory _unzippedDirectory;
        /// <summary>
        /// Set only for a single-file archive, in which case it supplies Sources and bypasses the
        /// name lookup in GetSource.
        /// </summary>
        private readonly IImportableSourceProvider? _overrideProvider;

        /// <summary>
        /// Unzips the file and determines the contents
        /// </summary>
        public static async Task<ZipFileImportableSourceProvider> Extract(FilePath filePath, IImportFactory service, bool isAutoImport)
        {
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath));

            if (!filePath.Exists)
                throw new FileNotFoundException("The file does not seem to exist", filePath.FullPath);

            // Created before the try so the catch can delete it if extraction, scanning or
            // importer lookup fails; on success the new instance owns it.
            var unzippedDirectory = TempDirectory.Create();

            try
            {
                await Task.Run(() => ZipFile.ExtractToDirectory(filePath, unzippedDirectory.Directory)).ConfigureAwait(false);

                var supportedFileTypes = GetSupportedFileTypes(unzippedDirectory.Directory).ToList();

                if (supportedFileTypes.Count == 0)
                    throw new ImportException("The importer could not find any input files");

                // With two or more files no importer is chosen yet, and each file is resolved by
                // name later in GetSource.
                if (supportedFileTypes.Count > 1)
                    return new ZipFileImportableSourceProvider(filePath, service, unzippedDirectory);

                var importer = await service.GetImporter(new FilePath(supportedFileTypes[0]), isAutoImport).ConfigureAwait(false);
                return new ZipFileImportableSourceProvider(filePath, service, unzippedDirectory, importer);
            }
            catch
            {
                unzippedDirectory.Dispose();
                throw;
            }
        }
        
        /// <summary>
        /// The original zip file
        /// </summary>
        public FilePath FilePath { get; }

        /// <summary>
        /// The supported input files that we sniffed from the zip
        /// </summary>
        public IReadOnlyList<FilePath> Files { get; }

        /// <summary>
        /// Deletes underlying temporary directory.
        /// </summary>
        public void Dispose()
        {
            _unzippedDirectory?.Dispose();
        }

        /// <summary>
        /// Unzipped source name
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The list of files we sniffed from the zip that we could use as the input to our importers
        /// </summary>
        public IReadOnlyList<string> Sources { get; }

        /// <inheritdoc />
        public async Task<IImportableSource> GetSource(string name)
        {
            if(_overrideProvider != null)
                return await _overrideProvider.GetSource(name).ConfigureAwait(false);

            // A name matches either the full file name or the name without extension, ignoring
            // case, so "roads.csv" and "ROADS" both find roads.csv.
            var file = Files.FirstOrDefault(f => f.Name.EqualsIgnoreCase(name) || f.NameWithoutExtension.EqualsIgnoreCase(name));
            if (file == null)
                throw new ArgumentException("The source could not be found");

            // The second argument is true only when the extension ends in csv, and false when
            // there is no extension.
            var importer = await _importService.GetImporter(file, file.Extension?.ToLowerInvariant().EndsWith("csv") ?? false)
                                               .ConfigureAwait(false);
            var sourceProvider = importer!;

            // An importer that is itself a source is paired with itself, and one with a single
            // source is flattened to that source.
            if (sourceProvider is IImportableSource importableSource)
                return new CombinedImportableSourceAndProvider(sourceProvider, importableSource);

            if (sourceProvider.Sources.Count == 1)
                return await sourceProvider.GetSource(sourceProvider.Sources[0]).ConfigureAwait(false);

            // Otherwise the provider is paired with an empty source named after it.
            return new CombinedImportableSourceAndProvider(
                sourceProvider,
                new EmptyImportableSource(new ImportableSourceDescriptor(sourceProvider.Name, sourceProvider.Name, string.Empty)));
        }

        /// <summary>
        /// Options for the file going into the importer
        /// </summary>
        public ImportOptions Options { get; }

        private ZipFileImportableSourceProvider(FilePath filePath,
                                                IImportFactory importService,
                                                TempDirectory unzippedDirectory,
                                                IImportableSourceProvider? overrideProvider = null)
        {
            FilePath         = filePath ?? throw new ArgumentNullException(nameof(filePath));
            _importService   = importService ?? throw new ArgumentNullException(nameof(importService));
            _unzippedDirectory = unzippedDirectory ?? throw new ArgumentNullException(nameof(unzippedDirectory));
            _overrideProvider = overrideProvider;
            // Recomputed from the directory and sorted by name without extension, which fixes the
            // order of Sources and decides which file GetSource matches first.
            Files             = GetSupportedFileTypes(unzippedDirectory.Directory).Select(f => new FilePath(f)).OrderBy(p => p.NameWithoutExtension).ToList();
            Sources           = overrideProvider?.Sources ?? Files.Select(f => f.Name).ToList();
            Name              = filePath.Name;
            // More than one source selects TopLevelOnly nesting, and zero or one selects None.
            Options           = new ImportOptions { Nesting = Sources.Count > 1 ? ImportNesting.TopLevelOnly : ImportNesting.None };
        }

        /// <summary>
        /// Searches all subdirectories and keeps files that pass the three extension filters. Files
        /// count as duplicates when ValuesMatch finds equal names without extension, ignoring case,
        /// so a/roads.csv and b/Roads.kml count as one.
        /// </summary>
        private static IEnumerable<FilePath> GetSupportedFileTypes(DirectoryPath directory)
        {
            static bool ExtensionsMatch(FilePath file)
            {
                return FilePickerFilter.MatchesAnyExtension(file,
                                                            FilePickerFilter.Csv,
                                                            FilePickerFilter.KeyholeMarkup,
                                                            FilePickerFilter.Shp);
            }

            static bool ValuesMatch(FilePath filePath, FilePath other)
            {
                return string.Equals(filePath.NameWithoutExtension, other.NameWithoutExtension, StringComparison.OrdinalIgnoreCase);
            }

            return directory.GetFiles(null, SearchOption.AllDirectories)
                            .Select(file => new FilePath(file))
                            .Where(ExtensionsMatch)
                            .Distinct(EqualityComparer.Create<FilePath>(ValuesMatch));
        }
    }
}
