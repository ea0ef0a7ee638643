/*
 * Resolves the folders and files the app uses on this platform, building every path from three
 * root properties (LocalUserAppDataRoot, InternalAppDataRoot, LocalUserAppDocumentsRoot). These
 * roots are virtual, so a subclass can relocate whole trees. The class also opens, shares or saves
 * files through Xamarin.Essentials and picks the project database folder for the signed-in user.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Subscription;
using Xamarin.Essentials;

namespace Galsanex
{
    /// <summary>
    /// Defines all the different directories we use on this platform
    /// </summary>
    public class Locations : ILocations
    {
        public const string ErrorLogFilename = "Log.txt";

        public string ErrorLogFilepath => Path.Combine(ErrorLogsDirectory, ErrorLogFilename);
        public string TemplatesDirectory => Path.Combine(LocalUserAppDocumentsRoot, "Templates");
        public string GeoidsDirectory => Path.Combine(LocalUserAppDocumentsRoot, "Geoids");
        /// <summary>
        /// GetCommonAppData returns SpecialFolder.Personal, so this root is the personal folder,
        /// which holds the Projects directories.
        /// </summary>
        public virtual string LocalUserAppDataRoot => Environment.GetFolderPath(GetCommonAppData());
        public virtual string InternalAppDataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galsanex");
        public virtual string LocalUserAppDocumentsRoot => Xamarin.Essentials.FileSystem.AppDataDirectory;
        public string ReportsDirectory => Path.Combine(LocalUserAppDocumentsRoot, "Exports");
        public string SettingsDirectory => Path.Combine(InternalAppDataRoot, "Settings");
        public string OfflineLayersDirectory => Path.Combine(LocalUserAppDocumentsRoot, "Offline Maps");
        public string ErrorLogsDirectory => Path.Combine(InternalAppDataRoot, "logs");
        public string LocalUserProjectDatabasesRoot => Path.Combine(LocalUserAppDataRoot, "Projects");
        /// <summary>
        /// Resolves to the same Projects folder as LocalUserProjectDatabasesRoot.
        /// </summary>
        public string AllUserProjectDatabasesRoot => Path.Combine(LocalUserAppDataRoot, "Projects");

        /// <summary>
        /// The launch runs on the main thread, and the request title is the file name without
        /// extension, so "/data/Exports/report.csv" gets the title "report".
        /// </summary>
        public virtual Task StartProcess(string filepath)
        {
            return MainThread.InvokeOnMainThreadAsync(() =>
                                                      {
                                                          var request = new OpenFileRequest(Path.GetFileNameWithoutExtension(filepath),
                                                                                            new ReadOnlyFile(filepath));
                                                          return Launcher.OpenAsync(request);
                                                      });
        }

        /// <summary>
        /// Open and SaveFile delegate to the other virtual methods, so overriding those changes
        /// sharing too; an undefined ShareType value throws ArgumentOutOfRangeException.
        /// </summary>
        public virtual Task ShareFile(string filepath, ShareType type)
        {
            switch (type)
            {
                case ShareType.Open:
                    return StartProcess(filepath);
                case ShareType.Share:
                    var request = new ShareFileRequest(Path.GetFileNameWithoutExtension(filepath), new ShareFile(filepath));
                    return Share.RequestAsync(request);
                case ShareType.SaveFile:
                    return SaveFile(filepath);
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "ShareType not supported");
            }
        }

        /// <summary>
        /// This base version throws PlatformNotSupportedException, so ShareType.SaveFile works only
        /// where a subclass overrides it.
        /// </summary>
        public virtual Task<bool> SaveFile(string filepath)
        {
            throw new PlatformNotSupportedException();
        }

        private Environment.SpecialFolder GetCommonAppData()
        {
            return Environment.SpecialFolder.Personal;
        }

        public async Task<string> GetCurrentUserProjectDatabasesDirectory(IAccountManager accountManager)
        {
            // A null account means no user is signed in, and projects go in a folder named after
            // the LocalUser id; otherwise the folder is the account's UserAccountId under the same
            // root.
            var userAccount = await accountManager.RefreshActiveUserAccount();
            if (userAccount == null)
                return Path.Combine(LocalUserProjectDatabasesRoot, ((IGalsanexData)ProjectUser.LocalUser).Id);
            return Path.Combine(LocalUserProjectDatabasesRoot, userAccount.UserAccountId);
        }
    }
}
