/*
 * Formats byte counts as short human-readable sizes and computes a lowercase hex SHA-256 digest of
 * a file or open stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Galsanex
{
    public static class StorageHelper
    {
        public static string GetBytesReadable(long bytes)
        {
            // Negating long.MinValue gives back long.MinValue, so that one value falls through to
            // the bytes branch.
            long absolute_i = bytes < 0 ? -bytes : bytes;
            string suffix;
            double readable;
            if (absolute_i >= 0x1000000000000000)
            {
                suffix = "EB";
                // Each branch shifts 10 bits fewer than its unit, and the final division by 1024
                // supplies one fractional digit. For example, 1,572,864 becomes 1536 after >> 10,
                // then 1.5, giving "1.5MB".
                readable = (bytes >> 50);
            }
            else if (absolute_i >= 0x4000000000000)
            {
                suffix = "PB";
                readable = (bytes >> 40);
            }
            else if (absolute_i >= 0x10000000000)
            {
                suffix = "TB";
                readable = (bytes >> 30);
            }
            else if (absolute_i >= 0x40000000)
            {
                suffix = "GB";
                readable = (bytes >> 20);
            }
            else if (absolute_i >= 0x100000)
            {
                suffix = "MB";
                readable = (bytes >> 10);
            }
            else if (absolute_i >= 0x400)
            {
                suffix = "KB";
                // For kilobytes the raw count is divided once: 1536 gives "1.5KB".
                readable = bytes;
            }
            else
            {
                // Under 1024 the count is shown whole, so 512 becomes "512B".
                return bytes.ToString("0B"); // Showing bytes.
            }

            readable /= 1024;
            return readable.ToString("0.#") + suffix;
        }

        public static string ComputeFileHash(this DorneBex.Core.IO.FilePath filePath, ILogger logger = null)
        {
            var fileInfo = new FileInfo((string)filePath);
            if (!fileInfo.Exists)
            {
                logger?.LogDebug($"File does not exist: {filePath}");
                return null;
            }

            logger?.LogDebug($"Opening file {filePath} to compute file hash");
            // The file is opened with FileShare.ReadWrite so a file that another process is
            // writing can still be hashed.
            using (var stream = new FileStream((string)filePath, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite))
            {
                logger?.LogDebug($"File opened with {stream.Length} bytes");
                return stream.ComputeFileHash(logger);
            }
        }


        public static string ComputeFileHash(this FileStream stream, ILogger logger = null)
        {
            try
            {
                // Rewinding makes the hash cover the whole file whatever the stream's current
                // position.
                stream.Position = 0;
                using (var hasher = SHA256.Create())
                {
                    var hashBytes = hasher.ComputeHash(stream);
                    logger?.LogDebug($"Hash bytes length: {hashBytes.Length}");
                    // Hex pairs such as "AB-CD" become "abcd", giving 64 characters for SHA-256.
                    var hashString = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                    logger?.LogDebug($"Computed hash: {hashString}");
                    return hashString;
                }
            }
            catch (Exception ex)
            {
                logger?.LogDebug("Exception computing file hash: " + ex.Message);
                // Failures return an empty string, while a missing file in the path overload
                // returns null.
                return string.Empty;
            }
        }
    }
}
