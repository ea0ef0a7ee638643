/*
 * Checks DirectoryPath.Clean on a random temp folder that does not exist yet. The first call
 * creates the folder. The second call removes a file and a nested folder holding a file, but keeps
 * the folder itself.
 */
using System.IO;
using DorneBex.Core.IO;
using Xunit;

namespace Galsanex.Tests.Core;

public class DirectoryPathCleanTests
{
    [Fact]
    public void CleanLeavesTheFolderInPlaceAndEmptyAndCreatesAMissingOne()
    {
        var root = new DirectoryPath(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        try
        {
            root.Clean();
            Assert.True(root.Exists);

            File.WriteAllText(root.CombineWithFilePath("old.zip"), "x");
            root.Combine("nested").Create();
            File.WriteAllText(root.Combine("nested").CombineWithFilePath("inner.txt"), "y");

            root.Clean();

            Assert.True(root.Exists);
            Assert.Empty(Directory.EnumerateFileSystemEntries(root.FullPath));
        }
        finally
        {
            // The Exists guard means cleanup after an early failure does not throw and hide that
            // failure.
            if (root.Exists)
                root.Delete(true);
        }
    }
}
