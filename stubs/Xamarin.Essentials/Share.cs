// The host's stand-in for Xamarin.Essentials' device implementation: there is no share sheet or app
// launcher here; what would be shown is written to the console.
namespace Xamarin.Essentials
{
    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request)
        {
            Console.WriteLine($"Share {request.Title}: {request.File?.FullPath}");
            return Task.CompletedTask;
        }
    }

    public abstract class ShareRequestBase
    {
        public string Title { get; set; }
    }

    public class ShareFileRequest : ShareRequestBase
    {
        public ShareFileRequest()
        {
        }

        public ShareFileRequest(ShareFile file) => File = file;

        public ShareFileRequest(string title, ShareFile file)
        {
            Title = title;
            File = file;
        }

        public ShareFile File { get; set; }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine($"Open {uri}");
            return Task.CompletedTask;
        }

        public static Task OpenAsync(OpenFileRequest request)
        {
            // A folder opens to the list of its files.
            var path = request.File?.FullPath;
            var files = Directory.Exists(path) ? " [" + string.Join(", ", Directory.GetFiles(path).Select(Path.GetFileName)) + "]" : "";
            Console.WriteLine($"Open {request.Title}: {path}{files}");
            return Task.CompletedTask;
        }
    }

    public class OpenFileRequest
    {
        public OpenFileRequest(string title, ReadOnlyFile file)
        {
            Title = title;
            File = file;
        }

        public string Title { get; set; }

        public ReadOnlyFile File { get; set; }
    }
}
