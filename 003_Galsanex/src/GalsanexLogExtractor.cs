/*
 * Bundles the log folder into a zip archive and reads the tail of the newest log file. Both
 * operations locate the log folder from the configured error log path in the injected locations.
 * Extraction copies each file into a temporary folder first and zips that copy, so the archive is
 * built from a snapshot rather than from files still being written. Tailing picks the most recent
 * rolled file by its highest embedded number, then streams it through a bounded queue so that only
 * the last lines stay in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using AsyncAwaitBestPractices;
using ICSharpCode.SharpZipLib.Zip;
using DorneBex.Core.IO;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Model;
using Galsanex.Services;

namespace Galsanex;

public class GalsanexLogExtractor : ILogExtractionService
{
    private readonly ILocations _locations;

    public GalsanexLogExtractor(ILocations locations)
    {
        _locations = locations;
    }

    public Task ExtractLogs(FilePath path)
    {
        return Task.Run(() =>
        {
            // The folder comes from the error log path. When that path has no directory part this
            // is null, and the method returns after touching the target's parent but without
            // writing an archive.
            var logsDir = Path.GetDirectoryName(_locations.ErrorLogFilepath);
            path.Parent?.Touch();
            if (logsDir == null)
            {
                return;
            }
            
            // The temporary folder is disposed when the lambda ends, after the zip has been
            // written from it.
            using var copyFolder = TempDirectory.Create();

            IOException lastException = null;
            var copied = 0;
            foreach (var oldPath in Directory.GetFiles(logsDir, "*.*"))
            {
                var fileName = Path.GetFileName(oldPath);
                var newPath = copyFolder.Directory.CombineWithFilePath(fileName);
                try
                {
                    File.Copy(oldPath, newPath, true);
                    copied++;
                }
                catch (IOException ioEx)
                {
                    // A plain copy can fail while the logger holds the file open. The retry opens
                    // it with FileShare.ReadWrite, which tolerates another writer.
                    lastException = ioEx; 
                    try
                    {
                        using var fileStream = new FileStream(oldPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using var dest = File.Create(newPath);
                        fileStream.CopyTo(dest);
                        copied++;
                    }
                    catch (IOException e)
                    {
                        lastException = e;
                        // When both attempts fail, a text placeholder naming the source path takes
                        // the file's place, so the archive still lists it.
                        File.WriteAllText(newPath, "Failed to copy " + oldPath);
                    }
                }
            }

            // The method throws only when not a single file was copied. Placeholders do not count,
            // so one good copy among failures still yields a zip.
            if (copied == 0 && lastException != null)
            {
                throw lastException;
            }
            var fastZip = new FastZip();
            // Recursive zip of the whole temporary folder; the ".*" filter matches every file
            // name.
            fastZip.CreateZip(path, copyFolder.Directory, true, ".*");
        });
    }

    public IEnumerable<string> TailLog(int lines = 2000)
    {
        try
        {
            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(_locations.ErrorLogFilepath);
            var extension = Path.GetExtension(_locations.ErrorLogFilepath);
            var directory = Path.GetDirectoryName(_locations.ErrorLogFilepath);
            // For an error log path of log.txt the pattern is "log*.txt", which matches log.txt,
            // log_1.txt, log_2.txt and so on.
            var files = Directory.GetFiles(directory, filenameWithoutExtension + "*" + extension);
            var mostRecentFile = GetFileWithHighestNumber(files);
            using var fileStream = new FileStream(mostRecentFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fileStream);
            var lastLines = new SizedQueue<string>(lines);
            while (!sr.EndOfStream)
            {
                lastLines.Enqueue(sr.ReadLine());
            }
            return lastLines.ToList();
        }
        catch (Exception ex)
        {
            // Any failure yields an empty result, including no matching file, because a null path
            // makes the FileStream constructor throw.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Parses a list of filenames looking for patterns below, orders and returns the one with the highest number.
    /// Serilog file names will increment with a number similar to log.txt, log_1.txt, log_2.txt, etc.
    /// </summary>
    public string GetFileWithHighestNumber(IReadOnlyList<string> fileNames)
    {
        try
        {
            if (fileNames == null || !fileNames.Any())
            {
                return null;
            }

            // Each name, without its extension, is scored by its largest run of digits, and a name
            // with no digits scores -1. For example, log.txt scores -1, log_2.txt scores 2 and
            // log_10.txt scores 10, so log_10.txt wins. Ties keep the earlier name.
            var regex = new Regex(@"\d+");
            return fileNames
                .Select(f => new
                {
                    FileName = f, Match = regex.Matches(Path.GetFileNameWithoutExtension(f))
                        .Select(m => int.Parse(m.Value))
                        .DefaultIfEmpty(-1)
                        .Max()
                })
                .OrderByDescending(x => x.Match)
                .FirstOrDefault()?.FileName;
        }
        catch (Exception ex)
        {
            // Reached, for example, when a digit run is too large for int.Parse. The fallback is
            // the last name in the list, or the configured error log path when the list is null.
            return fileNames?.LastOrDefault() ?? _locations.ErrorLogFilepath;
        }
    }

    /// <summary>
    /// A queue that holds at most the given number of items. The base capacity gets one extra slot
    /// for the item added just before the oldest is dropped.
    /// </summary>
    class SizedQueue<T> : Queue<T>
    {
        private readonly int _fixedCapacity;

        public SizedQueue(int fixedCapacity) : base(fixedCapacity + 1)
        {
            _fixedCapacity = fixedCapacity;
        }

        /// <summary>
        /// This hides Queue.Enqueue with new, so items are dropped only when the call is made
        /// through a SizedQueue reference.
        /// </summary>
        public new T Enqueue(T item)
        {
            base.Enqueue(item);
            // Returns the item that was pushed out, or default when nothing was dropped.
            return base.Count > _fixedCapacity ? base.Dequeue() : default(T);
        }
    }
}
