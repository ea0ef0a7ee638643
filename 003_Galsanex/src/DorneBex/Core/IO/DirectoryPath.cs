using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace DorneBex.Core.IO
{
    /// <summary>
    /// An absolute path to a directory. Equality compares the case-folded full path.
    /// </summary>
    public sealed class DirectoryPath : IEquatable<DirectoryPath>
    {
        public DirectoryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("A directory path is required", nameof(path));
            FullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }

        public string FullPath { get; }

        public string Name => Path.GetFileName(FullPath);

        public DirectoryPath? Parent => Path.GetDirectoryName(FullPath) is { } parent ? new DirectoryPath(parent) : null;

        public bool Exists => Directory.Exists(FullPath);

        public string Fold => FullPath.ToUpperInvariant();

        public DirectoryPath Combine(string name) => new DirectoryPath(Path.Combine(FullPath, name));

        public FilePath CombineWithFilePath(string fileName) => new FilePath(Path.Combine(FullPath, fileName));

        public void Create() => Directory.CreateDirectory(FullPath);

        /// <summary>
        /// Makes sure the directory exists.
        /// </summary>
        public void Touch() => Directory.CreateDirectory(FullPath);

        public void Delete(bool recursive) => Directory.Delete(FullPath, recursive);

        /// <summary>
        /// Leaves the directory existing and empty: its files and subdirectories are deleted.
        /// </summary>
        public void Clean()
        {
            if (Exists)
                Directory.Delete(FullPath, true);
            Directory.CreateDirectory(FullPath);
        }

        /// <summary>
        /// The files directly in this directory; none when it does not exist.
        /// </summary>
        public IEnumerable<FilePath> GetFiles()
            => Exists ? Directory.EnumerateFiles(FullPath).Select(f => new FilePath(f)) : Enumerable.Empty<FilePath>();

        public IEnumerable<FilePath> GetFiles(string? searchPattern, SearchOption searchOption)
            => Exists ? Directory.EnumerateFiles(FullPath, searchPattern ?? "*", searchOption).Select(f => new FilePath(f)) : Enumerable.Empty<FilePath>();

        public static implicit operator string(DirectoryPath? path) => path?.FullPath!;

        public bool Equals(DirectoryPath? other) => other is not null && Fold == other.Fold;

        public override bool Equals(object? obj) => obj is DirectoryPath other && Equals(other);

        public override int GetHashCode() => Fold.GetHashCode();

        public static bool operator ==(DirectoryPath? left, DirectoryPath? right) => left?.Equals(right) ?? right is null;

        public static bool operator !=(DirectoryPath? left, DirectoryPath? right) => !(left == right);

        public override string ToString() => FullPath;

        /// <summary>
        /// Whether <paramref name="path"/> can be used as a path; the characters it may not hold are
        /// given in <paramref name="invalidCharacters"/>, in the order they appear.
        /// </summary>
        public static bool ValidatePath(string path, out ImmutableArray<string> invalidCharacters)
        {
            var invalid = Path.GetInvalidPathChars();
            invalidCharacters = path.Where(c => invalid.Contains(c)).Distinct().Select(c => c.ToString()).ToImmutableArray();
            return invalidCharacters.IsEmpty;
        }
    }
}
