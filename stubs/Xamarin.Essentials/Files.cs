// The host's stand-in for Xamarin.Essentials' device implementation: files handed to and from the
// device's pickers, share sheet and launcher are plain files on this machine.
namespace Xamarin.Essentials
{
    public abstract class FileBase
    {
        protected FileBase(string fullPath, string contentType = null)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
            ContentType = contentType;
        }

        public string FullPath { get; }

        public string ContentType { get; set; }

        public string FileName { get; set; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath)
            : base(fullPath)
        {
        }
    }

    public class ReadOnlyFile : FileBase
    {
        public ReadOnlyFile(string fullPath)
            : base(fullPath)
        {
        }
    }

    public class ShareFile : FileBase
    {
        public ShareFile(string fullPath)
            : base(fullPath)
        {
        }

        public ShareFile(string fullPath, string contentType)
            : base(fullPath, contentType)
        {
        }
    }
}
