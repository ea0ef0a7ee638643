/*
 * Stores NTRIP settings as a single JSON string in the app settings' NtripProfiles property and
 * reads them back, giving empty settings when the string is blank or parses to null. Deleting a
 * profile loads the whole stored settings, removes the profile with the matching Id, updates the
 * last-selected Id and writes everything back. A single profile can also be parsed from a string
 * or written to a file as JSON.
 */
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;

namespace Galsanex.ViewModel.Configuration
{
    /// <summary>
    /// Provides extension methods for serializing and deserializing NTRIP settings and profiles
    /// using Newtonsoft.Json and the application's IAppSettings storage.
    /// </summary>
    /// <remarks>These extension methods enable saving, loading, and deleting NTRIP-related configuration data
    /// in a consistent manner. All persistence operations use JSON serialization via Newtonsoft.Json to store and
    /// retrieve settings and profiles from IAppSettings.</remarks>
    public static class NtripSettingsExtensions
    {
        public static async Task Save(this NtripSettings ntripSettings, IAppSettings settings)
        {
            // Forwards to SaveNtripSettings with the arguments swapped, so both entry points
            // persist the same way.
            await SaveNtripSettings(settings, ntripSettings);
        }

        public static async Task SaveNtripSettings(this IAppSettings settings, NtripSettings ntripSettings)
        {
            // The serialized object, every profile included, replaces the whole stored string
            // before settings.Save persists it.
            settings.NtripProfiles = JsonConvert.SerializeObject(ntripSettings);
            await settings.Save();
        }

        public static NtripSettings DeserializeNtripSettings(this IAppSettings appSettings)
        {
            var serialized = appSettings.NtripProfiles;
            return DeserializeNtripSettings(serialized);
        }

        public static NtripSettings DeserializeNtripSettings(string? serialized)
        {
            if (string.IsNullOrWhiteSpace(serialized))
                return new NtripSettings();
            // A JSON "null" literal deserializes to null, so the fallback keeps callers from ever
            // receiving null here.
            return JsonConvert.DeserializeObject<NtripSettings>(serialized) ?? new NtripSettings();
        }

        public static async Task<bool> Delete(this NtripProfile profile, IAppSettings settings)
        {
            try
            {
                var ntripSettings = settings.DeserializeNtripSettings();
                
                // When no profile has the Id, null is passed to Remove, which reports false, and
                // the method returns without saving.
                bool removed = ntripSettings.Profiles.Remove(
                    ntripSettings.Profiles.FirstOrDefault(x => x.Id == profile.Id)
                );
                if (!removed)
                    return false;

                if (ntripSettings.LastSelectedProfileId == profile.Id)
                {
                    // Deleting the selected profile A from [A, B] selects B, while deleting the
                    // only profile leaves null; the success flag of the old selection is cleared
                    // either way.
                    ntripSettings.LastSelectedProfileId = ntripSettings.Profiles.FirstOrDefault()?.Id;
                    ntripSettings.NtripSuccessfullyConnectedWithLastSelectedProfile = false;
                }

                await ntripSettings.Save(settings);
                return true;
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
                // The logger comes from the container and may be missing, so the null-conditional
                // call simply skips logging.
                System.Mvvm.Current.Ioc.Get<ILogger>()
                    ?.LogError(e, "Failed to delete NTRIP profile");
                return false;
            }
        }

        public static NtripProfile? DeserializeNtripProfile(this string? serialized)
        {
            try
            {
                // Blank input gives null without parsing, and malformed JSON is logged as a
                // warning and also gives null.
                return string.IsNullOrWhiteSpace(serialized) ? null : JsonConvert.DeserializeObject<NtripProfile>(serialized);
            }
            catch (JsonException e)
            {
                System.Mvvm.Current.Ioc.Get<ILogger>()
                    ?.LogWarning(e, "Failed to deserialize ntrip profile");
                return null;
            }
        }

        public static Task SaveNtripProfile(this NtripProfile profile, string filepath)
        {
            var jsonProfile = JsonConvert.SerializeObject(profile);
            // The file is overwritten, and the write task is returned unawaited, so I/O errors
            // surface only where the caller awaits it.
            return File.WriteAllTextAsync(filepath, jsonProfile);
        }
    }
}
