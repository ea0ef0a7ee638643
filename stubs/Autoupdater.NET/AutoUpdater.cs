// Stand-in for Autoupdater.NET (AutoUpdaterDotNET): the update check, feed parsing hooks and update
// form the desktop program calls. No download or installer runs here.
using System.Xml.Serialization;

namespace AutoUpdaterDotNET
{
    public class Mandatory
    {
        [XmlText]
        public bool Value { get; set; }
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        [XmlElement("version")]
        public string CurrentVersion { get; set; }
        [XmlElement("changelog")]
        public string ChangelogURL { get; set; }
        [XmlElement("url")]
        public string DownloadURL { get; set; }
        [XmlElement("mandatory")]
        public Mandatory Mandatory { get; set; } = new Mandatory();
        [XmlIgnore]
        public Version InstalledVersion { get; set; }
        [XmlIgnore]
        public bool IsUpdateAvailable { get; set; }
        [XmlIgnore]
        public Exception Error { get; set; }
    }

    public class ParseUpdateInfoEventArgs : EventArgs
    {
        public ParseUpdateInfoEventArgs(string remoteData) { RemoteData = remoteData; }
        public string RemoteData { get; }
        public UpdateInfoEventArgs UpdateInfo { get; set; }
    }

    public interface IPersistenceProvider { }

    /// <summary>Keeps the remind-later and skip choices in a JSON file.</summary>
    public class JsonFilePersistenceProvider : IPersistenceProvider
    {
        public JsonFilePersistenceProvider(string filePath) { FilePath = filePath; }
        public string FilePath { get; }
    }

    public static class AutoUpdater
    {
        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);
        public delegate void ParseUpdateInfoHandler(ParseUpdateInfoEventArgs args);

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;
        public static event ParseUpdateInfoHandler ParseUpdateInfoEvent;
        public static IPersistenceProvider PersistenceProvider { get; set; }
        public static bool Mandatory { get; set; }

        /// <summary>The stand-in has no network: every check reports that no feed was reached.</summary>
        public static void Start(string appCast)
        {
            CheckForUpdateEvent?.Invoke(new UpdateInfoEventArgs
            {
                InstalledVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version,
                Error = new System.Net.WebException("Update feeds are not reached by the stand-in: " + appCast)
            });
        }

        public static void ShowUpdateForm(UpdateInfoEventArgs args) { }

        /// <summary>Nothing is downloaded by the stand-in.</summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args) => false;
    }
}
