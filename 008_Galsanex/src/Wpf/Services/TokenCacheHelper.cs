namespace Galsanex.Wpf.Services;

using System;
using System.IO;
using System.Security.Cryptography;

using Galsanex.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;


public static class TokenCacheHelper
{
    public static string CacheFilePath = null;
    private static readonly object FileLock = new object();

    /// <summary>
    /// Returns null when there is no file, and MSAL treats that as an empty cache. A file that
    /// cannot be decrypted for this Windows user is deleted, so the next sign-in starts fresh.
    /// </summary>
    internal static byte[] TryReadProtectedCache()
    {
        if (!File.Exists(CacheFilePath))
        {
            return null;
        }

        try
        {
            return ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException ex)
        {
            App.Logger?.LogWarning(ex, "Failed to unprotect MSAL token cache at {Path}; discarding corrupt cache. User will be prompted to sign in again.", CacheFilePath);
            File.Delete(CacheFilePath);
            return null;
        }
    }

    private static void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        lock (FileLock)
        {
            // The file is re-read before every cache access, so changes written by another
            // instance sharing the file are picked up.
            args.TokenCache.DeserializeMsalV3(TryReadProtectedCache());
        }
    }

    private static void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
        // if the access operation resulted in a cache update
        if (args.HasStateChanged)
        {
            lock (FileLock)
            {
                // reflect changes in the persistent store
                File.WriteAllBytes(CacheFilePath,
                    ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
            }
        }
    }

    /// <summary>
    /// The path is fixed by the first call and shared by every later bound cache. The folder is
    /// created and migrated before the path is published, so no access happens before migration.
    /// </summary>
    internal static void Bind(ITokenCache tokenCache, ILocations locationService, IAppSettings appSettings)
    {
        if (CacheFilePath == null)
        {
            // Keep the MSAL cache in a dedicated .licenses folder under the local user app data root.
            var newPath = Path.Combine(locationService.LocalUserAppDataRoot, ".licenses", "tokencache.msalcache.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(newPath));
            // Runs before CacheFilePath is set, so a cache access cannot create the new file first
            // and block the move.
            MigrateLegacyCacheIfProduction(locationService, appSettings, newPath);
            CacheFilePath = newPath;
        }

        tokenCache.SetBeforeAccess(BeforeAccessNotification);
        tokenCache.SetAfterAccess(AfterAccessNotification);
    }

    internal static void MigrateLegacyCacheIfProduction(ILocations locationService, IAppSettings appSettings, string newPath)
    {
        try
        {
            // Production has no EnvironmentFolderName. In that case an older build may have left the cache at
            // <settings>\tokencache.msalcache.bin; move it once into the new .licenses\ location so the user
            // doesn't have to re-authenticate.
            var inProduction = appSettings != null && string.IsNullOrWhiteSpace(appSettings.EnvironmentFolderName);
            if (!inProduction)
            {
                return;
            }

            var legacyPath = Path.Combine(locationService.SettingsDirectory, "tokencache.msalcache.bin");
            // An existing new-location cache is never overwritten, and the legacy file is then
            // left in place.
            if (File.Exists(legacyPath) && !File.Exists(newPath))
            {
                // Copy-then-delete means a failure partway through leaves the legacy file intact.
                // Any error is only logged.
                File.Copy(legacyPath, newPath);
                File.Delete(legacyPath);
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning(ex, "Failed to migrate legacy MSAL token cache to {Path}", newPath);
        }
    }
}
