/*
 * Builds the local storage description for a migration from a database file path, and returns it
 * together with the user whose Id it records.
 */
using SQLite;
using System.IO;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Helpers for creating the storage information used by a migration.
    /// </summary>
    internal static class StorageHelper
    {
        public static (LocalStorageInfo StorageInfo, IProjectUser User) CreateGenericMigrationStorageInfo(this string filepath, IProjectUser user = null)
        {
            // For example, a path such as C:\data\old.db gives the storage name old.db, while the
            // full path is still passed on separately.
            var filename = Path.GetFileName(filepath);
            // A missing user falls back to ProjectUser.LocalUser, and that same user is returned
            // alongside the storage info.
            user ??= ProjectUser.LocalUser;
            var storageInfo = new LocalStorageInfo(filename, LocalStorageInfo.UnlicensedSubscriptionId, GalsanexId.New(), true, filepath, user.Id, null, null, ServiceUri: LocalStorageInfo.LocalUri);

            return (storageInfo, user);
        }
    }
}
