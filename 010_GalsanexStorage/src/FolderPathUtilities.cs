using System;
using System.Linq;

namespace DorneBex.DataSync
{
    /// <summary>
    /// Rules of the virtual folder paths projects are kept in: "/" is the home folder and a folder
    /// path lists the folder names from home, such as "/A/B/".
    /// </summary>
    public static class FolderPathUtilities
    {
        private static readonly char[] InvalidNameCharacters = { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// Returns an error text for a folder name that cannot be used, or null when it can.
        /// </summary>
        public static string ValidateFolderName(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return "A folder name is required";
            }

            if (folderName.IndexOfAny(InvalidNameCharacters) >= 0 || folderName.Any(char.IsControl))
            {
                return "A folder name can't contain any of " + string.Join(" ", InvalidNameCharacters);
            }

            return null;
        }

        /// <summary>
        /// True for a path whose every folder name is valid; null and empty paths are not valid.
        /// </summary>
        public static bool IsPathValid(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            return path.Split('/', StringSplitOptions.RemoveEmptyEntries).All(name => ValidateFolderName(name) == null);
        }

        /// <summary>
        /// The path in its one form, starting and ending with '/' and without empty folder names:
        /// "A//B" gives "/A/B/", and null or empty gives the home folder "/".
        /// </summary>
        public static string GetSanitizedPath(this string path)
        {
            var names = (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Where(name => !string.IsNullOrWhiteSpace(name));
            var joined = string.Join("/", names);
            return joined.Length == 0 ? "/" : "/" + joined + "/";
        }

        /// <summary>
        /// The folder path of a project after the folder at <paramref name="oldPath"/> was renamed to
        /// <paramref name="updatedPath"/>, or moved into the folder at <paramref name="updatedPath"/>.
        /// A project outside the folder keeps its path. For example "/A/B/C/" with old "/A/B/" becomes
        /// "/A/X/C/" on a rename to "/A/X/", and "/D/B/C/" on a move into "/D/".
        /// </summary>
        public static string GetUpdatedProjectPath(this string projectPath, string oldPath, string updatedPath, bool isRename)
        {
            var path = projectPath.GetSanitizedPath();
            var oldFolder = oldPath.GetSanitizedPath();
            var updatedFolder = updatedPath.GetSanitizedPath();
            if (!path.StartsWith(oldFolder, StringComparison.Ordinal))
            {
                return path;
            }

            var newFolder = isRename
                ? updatedFolder
                : updatedFolder + oldFolder.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() + "/";
            return (newFolder + path.Substring(oldFolder.Length)).GetSanitizedPath();
        }
    }
}
