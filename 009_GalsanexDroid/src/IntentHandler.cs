/*
 * Handles Android intents sent to the app: a request to show the GNSS configuration, or a share
 * that carries a single file stream. Before any work, each Intent object is marked with an extra,
 * so a second delivery of the same object is skipped. For a share, it reads the file name from the
 * content provider and asks for storage-read permission on the main thread. It then opens the
 * content stream and passes it, wrapped in a SharedFile, to the App together with an action chosen
 * from the receiving activity component. Failures are logged with the action and any URI, and are
 * not rethrown.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Android.Content;
using Android.Database;
using Android.Net;
using Xamarin.Essentials;
using Xamarin.Forms;
using Galsanex.Services;
using Galsanex.ViewModel;
using LorroMex.Logging;
using Uri = Android.Net.Uri;

namespace Galsanex.Droid
{
    public class IntentHandler
    {
        private record IntentDetails(string? Action, Uri? Uri)
        {
            protected virtual bool PrintMembers(StringBuilder builder)
            {
                builder.Append("Action = " + Action);
                if (Uri != null)
                {
                    builder.Append($"; Uri = {Uri}");
                }
                builder.AppendLine();
                return true;
            }
        }

        private const string ExtraHandled = "IntentHandled";
        
        private readonly App _app;

        public IntentHandler(App app)
        {
            _app = app;
        }

        public async Task HandleIntent(Context context, Intent intent)
        {
            if (intent.GetBooleanExtra(ExtraHandled, false)) return;
            // The mark is set before the work starts, so an intent that fails partway is still
            // treated as handled on a later delivery.
            intent.PutExtra(ExtraHandled, true);
            IntentDetails details = new(intent.Action, null);
            try
            {
                if (intent.Action == "show_gnss_config")
                {
                    await new GnssConfigurationMessage().Show().ConfigureAwait(false);
                    return;
                }
                
                AndroidX.Core.App.ShareCompat.IntentReader reader = new(context, intent);
                // Intents that are not shares, and shares with several items, are ignored, and
                // only the first stream of a single share is read.
                if (!reader.IsShareIntent || reader.IsMultipleShare) return;

                Uri? uri = reader.GetStream(0);
                if (uri == null)
                {
                    _app.Logger?.Warn("Could not determine file uri from intent");
                    return;
                }
                // The URI is stored in details so that the error logs below include it.
                details = details with { Uri = uri };

                // Querying the provider and opening the stream block, so this work runs on a pool
                // thread, and the outer await still covers its exceptions.
                await Task.Run(async () =>
                {
                    string? fileName = GetFileName(context, uri);
                    if (string.IsNullOrEmpty(fileName))
                    {
                        _app.Logger?.Warn($"Could not determine file name from shared uri {uri}");
                        return;
                    }
                    
                    // Xamarin.Essentials permission requests must run on the main thread. If
                    // permission is refused, the share is dropped without a log entry.
                    PermissionStatus status = await MainThread.InvokeOnMainThreadAsync<PermissionStatus>(Permissions.RequestAsync<Permissions.StorageRead>).ConfigureAwait(false);
                    if (status == PermissionStatus.Granted)
                    {
                        Stream? stream = context.ContentResolver!.OpenInputStream(uri);
                        try
                        {
                            SharedFile file = new(new System.Uri(uri.ToString()), reader.Type, fileName, stream);
                            await _app.HandleShare(file, GetShareAction(intent)).ConfigureAwait(false);
                        }
                        finally
                        {
                            // The stream is disposed as soon as HandleShare completes, so
                            // HandleShare must finish reading it before its task ends.
                            if (stream != null) await stream.DisposeAsync();
                        }
                    }
                }).ConfigureAwait(false);
            }
            catch(Java.Lang.Exception ex)
            {
                _app.Logger?.Error($"Failed to handle intent {details}", ex);
            }
            catch (Exception ex)
            {
                _app.Logger?.Error($"Failed to handle intent {details}", ex);
            }
        }

        /// <summary>
        /// Asks the provider only for the `_display_name` column. It returns null when there is no
        /// row or the column is missing, and it always closes the cursor.
        /// </summary>
        private static string? GetFileName(Context context, Uri uri)
        {
            ICursor? cursor = null;
            try
            {
                cursor = AndroidX.Core.Content.ContentResolverCompat.Query(context.ContentResolver, uri,
                    new[]
                    {
                        "_display_name"
                    }, null, null, null, (AndroidX.Core.OS.CancellationSignal?)null);
                if (cursor?.MoveToFirst() != true) return null;
                int index = cursor.GetColumnIndex("_display_name");
                return index != -1 ? cursor.GetString(index) : null;
            }
            finally
            {
                cursor?.Close();
            }
        }

        private static ShareAction GetShareAction(Intent? intent)
        {
            // The choice depends on which activity alias received the intent, and the names are
            // compared without regard to case. For example, ".newprojectactivity" gives
            // NewProject, and any other name, or a null intent or component, gives None.
            if (intent?.Component?.ShortClassName?.EqualsIgnoreCase(".NewProjectActivity") == true)
            {
                return ShareAction.NewProject;
            }

            if (intent?.Component?.ShortClassName?.EqualsIgnoreCase(".NewTemplateActivity") == true)
            {
                return ShareAction.NewTemplate;
            }

            return ShareAction.None;
        }
    }
}
