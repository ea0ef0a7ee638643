using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace DorneBex.Core.IO
{
    /// <summary>
    /// An absolute path to a file. Equality compares the case-folded full path.
    /// </summary>
    public sealed class FilePath : IEquatable<FilePath>
    {
        /// <summary>
        /// The path is made absolute; an empty or invalid path throws.
        /// </summary>
        public FilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("A file path is required", nameof(path));
            FullPath = Path.GetFullPath(path);
        }

        public string FullPath { get; }

        public string Name => Path.GetFileName(FullPath);

        public string NameWithoutExtension => Path.GetFileNameWithoutExtension(FullPath);

        public string Extension => Path.GetExtension(FullPath);

        public DirectoryPath Parent => new DirectoryPath(Path.GetDirectoryName(FullPath)!);

        public bool Exists => File.Exists(FullPath);

        /// <summary>
        /// The size of the file on disk; throws when the file does not exist.
        /// </summary>
        public long FileSizeInBytes => new FileInfo(FullPath).Length;

        /// <summary>
        /// The full path folded to one case, for comparing paths on file systems that ignore case.
        /// </summary>
        public string Fold => FullPath.ToUpperInvariant();

        /// <summary>
        /// The same file name in another directory.
        /// </summary>
        public FilePath WithParent(DirectoryPath parent) => parent.CombineWithFilePath(Name);

        /// <summary>
        /// The same path with another extension, e.g. the ".prj" beside a ".shp".
        /// </summary>
        public FilePath WithExtension(string extension) => new FilePath(Path.ChangeExtension(FullPath, extension));

        /// <summary>
        /// True when the file ends in <paramref name="extension"/> (with or without its dot, any case).
        /// </summary>
        public bool HasExtension(string extension) => string.Equals(Extension.TrimStart('.'), extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);

        public void Delete() => File.Delete(FullPath);

        public bool TryDelete()
        {
            try
            {
                if (File.Exists(FullPath))
                    File.Delete(FullPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static implicit operator string(FilePath? path) => path?.FullPath!;

        public bool Equals(FilePath? other) => other is not null && Fold == other.Fold;

        public override bool Equals(object? obj) => obj is FilePath other && Equals(other);

        public override int GetHashCode() => Fold.GetHashCode();

        public static bool operator ==(FilePath? left, FilePath? right) => left?.Equals(right) ?? right is null;

        public static bool operator !=(FilePath? left, FilePath? right) => !(left == right);

        public override string ToString() => FullPath;

        /// <summary>
        /// Whether <paramref name="filename"/> can be used as a file name; the characters it may not
        /// hold are given in <paramref name="invalidCharacters"/>, in the order they appear.
        /// </summary>
        public static bool ValidateFilename(string filename, out ImmutableArray<string> invalidCharacters)
        {
            var invalid = Path.GetInvalidFileNameChars();
            invalidCharacters = filename.Where(c => invalid.Contains(c)).Distinct().Select(c => c.ToString()).ToImmutableArray();
            return invalidCharacters.IsEmpty;
        }
    }
}
