using System.Threading.Tasks;

namespace LorroMex.IO
{
    /// <summary>
    /// A connected byte stream (TCP) with the calls the NTRIP client makes.
    /// </summary>
    public interface IStreamSocket
    {
        bool Connected { get; }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        int ReceiveTimeout { get; set; }

        Task ConnectAsync(byte[] ipAddress, int port);

        /// <summary>
        /// Talks TLS over the connected socket from now on, with the server's certificate checked
        /// for the host name.
        /// </summary>
        Task AuthenticateAsClientAsync(string targetHost);

        Task<int> ReceiveAsync(byte[] buffer);

        Task<int> SendAsync(byte[] buffer);

        void Shutdown();
    }
}
