// The host's stand-in for Xamarin.Essentials' device implementation: preferences kept in a JSON
// file under FileSystem.AppDataDirectory.
using System.Text.Json;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private static readonly object Gate = new object();

        private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

        public static string Get(string key, string defaultValue)
        {
            lock (Gate)
            {
                return Read().TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        /// <summary>Stores the value; a null value removes the key.</summary>
        public static void Set(string key, string value)
        {
            lock (Gate)
            {
                var values = Read();
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
        }

        private static Dictionary<string, string> Read() =>
            File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
    }
}
