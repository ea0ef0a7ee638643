/*
 * Manages geoid model files kept in a local directory: it lists the files there by parsing each
 * one with a supported extension, reads the backend catalog, downloads and unpacks zip archives,
 * and imports or deletes files. Lookups by model name compare each downloaded entry's
 * FileNameWithoutExtension case-insensitively, and the downloaded list is rebuilt by reparsing the
 * directory on every call. FindDownloadedByModelNameAsync therefore scans and parses every file
 * each time, and so do LoadByModelNameAsync, EnsureModelDownloadedAsync and the end of
 * DownloadAsync. EnsureGeoidsDirectory creates the directory lazily before listing, downloading or
 * importing.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.Data.Geoids
{
    public sealed class GeoidLibrary : IGeoidLibrary
    {
        private readonly ILogger _logger;
        private readonly ILocations _locations;
        private readonly IAppSettings _appSettings;

        public GeoidLibrary(ILogger logger, ILocations locations, IAppSettings appSettings)
        {
            // All three dependencies are required, so a null one fails at construction instead of
            // at first use.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _locations = locations ?? throw new ArgumentNullException(nameof(locations));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        }

        /// <summary>
        /// The directory on this device where downloaded geoids are stored.
        /// </summary>
        public string GeoidsDirectory => _locations.GeoidsDirectory;

        /// <inheritdoc />
        public async Task<IReadOnlyList<GeoidInfo>> GetDownloadedGeoidsAsync()
        {
            // Creating the directory first keeps Directory.GetFiles from throwing on a device
            // where it doesn't exist yet.
            EnsureGeoidsDirectory();

            var results = new List<GeoidInfo>();
            // Only top-level files are listed, so leftover staging folders are never scanned.
            string[] files = Directory.GetFiles(GeoidsDirectory);
            foreach (string file in files)
            {
                var geoidFile = new FileInfo(file);
                // This uses the same extension table as the parser, so every file kept here has a
                // parser to go to.
                if (!GeoidParser.IsExtensionSupported(geoidFile.Extension))
                {
                    continue;
                }

                // A file that fails to parse is logged and left out, so one bad file doesn't hide
                // the others, and the result can be shorter than the number of supported files.
                try
                {
                    IGeoid parsed = await GeoidParser.ParseAsync(geoidFile.FullName, _logger);
                    results.Add(CreateGeoidInfo(parsed, geoidFile));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse installed geoid file {file}", geoidFile.FullName);
                }
            }

            return results;
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<GeoidInfo>> GetOnlineGeoidsAsync()
        {
            // The base URL is concatenated as-is, so it must end in '/' for the path segments to
            // join correctly.
            var onlineGeoidsFileUrl = new Uri($"{_appSettings.GalsanexBackendUrl}Content/geoids/geoids.xml");
            return await OnlineGeoids.GetOnlineGeoids(onlineGeoidsFileUrl, _logger);
        }

        /// <inheritdoc />
        public async Task<GeoidInfo?> FindDownloadedByModelNameAsync(string geoidId)
        {
            // A null or empty id returns null without touching the disk.
            if (string.IsNullOrEmpty(geoidId))
            {
                return null;
            }

            // The first case-insensitive match wins, so 'EGM' finds an entry whose file name
            // without extension is 'egm'.
            IReadOnlyList<GeoidInfo> downloaded = await GetDownloadedGeoidsAsync();
            foreach (GeoidInfo geoid in downloaded)
            {
                if (string.Equals(geoid.FileNameWithoutExtension, geoidId, StringComparison.OrdinalIgnoreCase))
                {
                    return geoid;
                }
            }

            return null;
        }

        /// <inheritdoc />
        public async Task<IGeoid?> LoadByModelNameAsync(string geoidId)
        {
            // Null means either an empty id or no local match; a match is then parsed a second
            // time to return the full geoid.
            GeoidInfo? geoidInfo = await FindDownloadedByModelNameAsync(geoidId);
            if (geoidInfo is null)
            {
                return null;
            }

            return await LoadFromFileAsync(geoidInfo.Value.LocalFilePath);
        }

        /// <inheritdoc />
        public Task<IGeoid> LoadFromFileAsync(string filePath)
        {
            // An unsupported extension surfaces as NotSupportedException from the parser.
            return GeoidParser.ParseAsync(filePath, _logger);
        }

        /// <inheritdoc />
        public async Task<GeoidInfo> DownloadAsync(GeoidInfo geoid, IProgress<int>? progress = null, CancellationToken token = default)
        {
            EnsureGeoidsDirectory();
            // The archive lands directly in the geoids directory under the catalog entry's
            // FileName.
            string zippedGeoidPath = GetGeoidPath(geoid.FileName);
            using var webClient = new System.Net.WebClient();
            // Cancellation is forwarded to the WebClient, and ObjectDisposedException is swallowed
            // so that a late cancel racing disposal can't throw from the callback.
            await using var registration = token.Register(() =>
            {
                try { webClient.CancelAsync(); } catch (ObjectDisposedException) { }
            });

            void OnDownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
            {
                if (e.TotalBytesToReceive > 0)
                {
                    // Reports whole percentages, so 512 of 2048 bytes gives 25; when the total
                    // isn't positive, nothing is reported.
                    progress?.Report((int)Math.Round(e.BytesReceived / (double)e.TotalBytesToReceive * 100.0));
                }
            }

            try
            {
                // The handler is attached only when there is a sink, and the finally block
                // detaches it under the same condition.
                if (progress is not null)
                {
                    webClient.DownloadProgressChanged += OnDownloadProgressChanged;
                }

                await webClient.DownloadFileTaskAsync(new Uri(geoid.Url), zippedGeoidPath);

                // The token only keeps this work from starting; an extraction that has already
                // begun runs to completion.
                await Task.Run(() =>
                {
                    string directory = Path.GetDirectoryName(zippedGeoidPath)!;
                    // Unpacking into a sibling staging folder (egm.zip goes to egm.extracting)
                    // replaces existing files only after the whole archive has unpacked, and a
                    // leftover folder is cleared first because extracting over existing files
                    // throws.
                    string stagingDirectory = Path.Combine(directory, Path.GetFileNameWithoutExtension(zippedGeoidPath) + ".extracting");
                    TryDeleteDirectory(stagingDirectory);
                    try
                    {
                        System.IO.Compression.ZipFile.ExtractToDirectory(zippedGeoidPath, stagingDirectory);
                        // Only the archive's top-level files are moved, each overwriting a
                        // same-named file; nested folders are discarded along with the staging
                        // folder.
                        foreach (string extractedFile in Directory.GetFiles(stagingDirectory))
                        {
                            File.Move(extractedFile, Path.Combine(directory, Path.GetFileName(extractedFile)), overwrite: true);
                        }
                    }
                    finally
                    {
                        TryDeleteDirectory(stagingDirectory);
                    }
                    // The zip is removed only after a successful extraction; on failure the catch
                    // block removes it.
                    File.Delete(zippedGeoidPath);
                }, token);

                // If the extracted file has a different name or fails to parse, the catalog entry
                // is returned as given.
                GeoidInfo? downloaded = await FindDownloadedByModelNameAsync(geoid.FileNameWithoutExtension);
                return downloaded ?? geoid;
            }
            catch (Exception ex)
            {
                // Any failure, cancellation included, is logged, the partial archive deleted, and
                // the exception rethrown.
                _logger.LogWarning(ex, "Failed to download geoid {geoid}", geoid.Name);
                TryDelete(zippedGeoidPath);
                throw;
            }
            finally
            {
                if (progress is not null)
                {
                    webClient.DownloadProgressChanged -= OnDownloadProgressChanged;
                }
            }
        }

        /// <inheritdoc />
        public async Task<GeoidInfo?> EnsureModelDownloadedAsync(string geoidId, IProgress<int>? progress = null, CancellationToken token = default)
        {
            if (string.IsNullOrEmpty(geoidId))
            {
                return null;
            }

            // A local copy short-circuits the catalog query, so nothing is fetched when the file
            // is already present.
            GeoidInfo? downloaded = await FindDownloadedByModelNameAsync(geoidId);
            if (downloaded is not null)
            {
                return downloaded;
            }

            IReadOnlyList<GeoidInfo> online = await GetOnlineGeoidsAsync();
            // Several catalog entries can match case-insensitively, and only the first one is
            // downloaded.
            List<GeoidInfo> matches = online
                .Where(g => string.Equals(g.FileNameWithoutExtension, geoidId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matches.Count == 0)
            {
                _logger.LogWarning("Geoid '{geoid}' is not available in the online catalog; cannot download it.", geoidId);
                return null;
            }

            _logger.LogInformation("Auto-downloading geoid '{geoid}' for the project.", geoidId);
            return await DownloadAsync(matches[0], progress, token);
        }

        /// <inheritdoc />
        public Task DeleteAsync(GeoidInfo geoid)
        {
            _logger.LogDebug("Deleting geoid file {file}", geoid.LocalFilePath);
            // Deletion errors are logged inside TryDelete rather than thrown, so the returned task
            // completes normally.
            TryDelete(geoid.LocalFilePath);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task<string> ImportFromFileAsync(string sourceFilePath)
        {
            EnsureGeoidsDirectory();
            using FileStream sourceStream = File.OpenRead(sourceFilePath);
            // The copy keeps the source file name and is not parsed, so it shows up in listings
            // only if its extension is supported and it parses; FileMode.Create replaces a
            // same-named file.
            string destinationFilePath = GetGeoidPath(Path.GetFileName(sourceFilePath));
            using (var destinationStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                await sourceStream.CopyToAsync(destinationStream);
            }

            _logger.LogDebug("Copied {source} to {dest}", sourceFilePath, destinationFilePath);
            return destinationFilePath;
        }

        /// <summary>
        /// Combines the parsed model's name and bounds with facts about the file; Format drops the
        /// leading dot, so '.isg' gives 'isg'.
        /// </summary>
        private static GeoidInfo CreateGeoidInfo(IGeoid geoid, FileInfo geoidFile)
        {
            return new GeoidInfo
            {
                Name = geoid.ModelName,
                Format = geoidFile.Extension.TrimStart('.'),
                LocalFilePath = geoidFile.FullName,
                FileSize = geoidFile.Length,
                LatitudeMax = geoid.LatitudeMax,
                LatitudeMin = geoid.LatitudeMin,
                LongitudeMax = geoid.LongitudeMax,
                LongitudeMin = geoid.LongitudeMin
            };
        }

        private void EnsureGeoidsDirectory()
        {
            if (!Directory.Exists(GeoidsDirectory))
            {
                _logger.LogInformation("Creating geoids directory {dir}", GeoidsDirectory);
                Directory.CreateDirectory(GeoidsDirectory);
            }
        }

        private string GetGeoidPath(string geoidFileName)
        {
            return Path.Combine(GeoidsDirectory, geoidFileName);
        }

        /// <summary>
        /// A null, empty or missing path does nothing, and errors are only logged, so calls from
        /// catch blocks don't mask the original exception.
        /// </summary>
        private void TryDelete(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete geoid file {file}", filePath);
            }
        }

        /// <summary>
        /// Recursive delete with the same best-effort rules as TryDelete, used for the staging
        /// folder before and after extraction.
        /// </summary>
        private void TryDeleteDirectory(string directoryPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(directoryPath) && Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, recursive: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete geoid staging directory {dir}", directoryPath);
            }
        }
    }
}
