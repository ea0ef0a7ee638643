using SQLite;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Information about the databas, serialized into a block.
    /// </summary>
    public record OldLocalStorageInfo(string Name, OldDatabaseInfo Info, string Filepath, string UserId) : LocalStorageInfo(Name, null, null, true, Filepath, UserId);
}
