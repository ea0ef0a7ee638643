// The host's stand-in for Xamarin.Essentials' device implementation: the app's data and cache
// folders under this machine's local application data folder (XDG_DATA_HOME on Linux).
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string AppDataDirectory => AppDirectory("files");

        public static string CacheDirectory => AppDirectory("cache");

        /// <summary>A folder of the app (named after the entry assembly), created when missing.</summary>
        private static string AppDirectory(string name)
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            var app = Assembly.GetEntryAssembly()?.GetName().Name ?? "Xamarin.Essentials";
            return Directory.CreateDirectory(Path.Combine(root, app, name)).FullName;
        }
    }
}
