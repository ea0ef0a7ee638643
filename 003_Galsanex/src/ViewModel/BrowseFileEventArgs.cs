/*
 * Carries a file or directory browse request with its formats, title, name and MIME type.
 * NotifyBrowseCompleteAsync stores the chosen path, then awaits BrowseComplete subscribers with a
 * fresh AsyncEventArgs rather than this instance.
 */
namespace Galsanex.ViewModel
{
    public class BrowseFileEventArgs : AsyncEventArgs
    {
        /// <summary>
        /// Leaves FileFormats null.
        /// </summary>
        public BrowseFileEventArgs() { }

        public bool Handled { get; set; }

        public BrowseFileEventArgs(params FileFormats[] fileFormats)
        {
            FileFormats = fileFormats;
        }

        public FileFormats[] FileFormats { get; }

        public string Filepath { get; set; }

        public string Title { get; set; }

        public string FileName { get; set; }

        public bool IsBrowseDirectory { get; set; }

        public string MimeType { get; set; }
        
        public bool Canceled { get; set; }

        public event EventHandler<AsyncEventArgs> BrowseComplete;

        public async ValueTask NotifyBrowseCompleteAsync(string filepath)
        {
            Filepath = filepath;

            await BrowseComplete.InvokeAsync(this, new AsyncEventArgs());
        }
    }
}
