namespace DorneBex.DataSync
{
    /// <summary>
    /// Virtual project folder paths: "/" is the home folder, "/A/B/" the folder B inside A.
    /// </summary>
    public static class FolderPathUtilities
    {
        /// <summary>
        /// A valid path is rooted at "/" and holds no backslash; empty folder names are allowed and
        /// are dropped when the path is sanitized.
        /// </summary>
        public static bool IsPathValid(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && path.StartsWith('/') && !path.Contains('\\');
        }

        /// <summary>
        /// The path with each folder name trimmed, empty names dropped, and a leading and trailing "/";
        /// null or empty gives the home folder "/". Example: "a//b" gives "/a/b/".
        /// </summary>
        public static string GetSanitizedPath(this string path)
        {
            var names = (path ?? string.Empty).Split('/').Select(name => name.Trim()).Where(name => name.Length > 0);
            var joined = string.Join("/", names);
            return joined.Length == 0 ? "/" : "/" + joined + "/";
        }

        /// <summary>
        /// Where a project folder goes when the folder <paramref name="oldPath"/> above it is renamed to
        /// <paramref name="updatedPath"/>, or moved into <paramref name="updatedPath"/>; a project outside
        /// <paramref name="oldPath"/> keeps its path. Example: "/A/B/C/" with "/A/B/" moved into "/D/"
        /// gives "/D/B/C/".
        /// </summary>
        public static string GetUpdatedProjectPath(this string projectPath, string oldPath, string updatedPath, bool isRename)
        {
            var path = projectPath.GetSanitizedPath();
            if (!path.StartsWith(oldPath, StringComparison.Ordinal))
            {
                return projectPath;
            }

            // A rename replaces the folder itself; a move keeps the folder's name under the new parent.
            var keptFrom = isRename ? oldPath.Length : oldPath.TrimEnd('/').LastIndexOf('/') + 1;
            return updatedPath + path.Substring(keptFrom);
        }

        /// <summary>
        /// Null when <paramref name="folderName"/> can be one folder of a path; otherwise the reason
        /// it cannot, to show to the user.
        /// </summary>
        public static string ValidateFolderName(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
                return "A folder name is required.";
            if (folderName.Contains('/') || folderName.Contains('\\'))
                return "A folder name cannot contain / or \\.";
            return null;
        }
    }
}
