/*
 * Checks ValidateFolderName, which returns null for a name usable as one folder of a path. For an
 * empty or blank name, or one containing a forward or back slash, it returns a non-empty reason.
 */
using DorneBex.DataSync;
using Xunit;

namespace Galsanex.Tests.Storage;

public class FolderNameTests
{
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("a/b")]
    [InlineData("a\\b")]
    public void ANameThatCannotBeOneFolderOfAPathGetsAReason(string name)
    {
        Assert.False(string.IsNullOrEmpty(FolderPathUtilities.ValidateFolderName(name)));
    }

    [Fact]
    public void AFolderNameIsAccepted()
    {
        Assert.Null(FolderPathUtilities.ValidateFolderName("Field work 2026"));
    }
}
