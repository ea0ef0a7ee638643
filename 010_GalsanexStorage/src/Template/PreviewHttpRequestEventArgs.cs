using System.Net.Http;

namespace Galsanex.Storage.Template
{
    /// <summary>
    /// Raised before a request is sent to the project service; handlers may look at or change it.
    /// </summary>
    public class PreviewHttpRequestEventArgs : EventArgs
    {
        public PreviewHttpRequestEventArgs(HttpRequestMessage request)
        {
            Request = request;
        }

        public HttpRequestMessage Request { get; }
    }
}
