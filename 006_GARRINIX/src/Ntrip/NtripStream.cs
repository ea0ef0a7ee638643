/*
 * Maintains one NTRIP client connection to a caster mount point and publishes the correction bytes
 * it receives. ConnectAsync opens the socket (with TLS when requested), waits for a valid GGA fix
 * if GGA is to be sent, and sends the request that matches the authentication type. It then
 * requires an ICY 200 OK reply before starting ReadProc on a background task. ReadProc raises
 * RtcmDataAvailable for each received chunk, queuing chunks while nobody listens, and raises
 * Disconnected when it ends; the event is flagged unexpected unless Disconnect had set
 * _shutdownFlag. TryReconnect tears down the old connection, waits for the old read loop and
 * repeats the whole connect sequence.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using LorroMex.IO;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Nmea;

using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
    public class NtripStream : IDisposable
    {
        private const int BufferSize = 16384;
        /// <summary>
        /// WaitGga uses this both as the number of polls and as the milliseconds between them, so
        /// 50 × 50 ms gives about 2.5 s.
        /// </summary>
        private const int GgaSleepCycleTime = 50;
        private const int GgaWaitTime = 2500;
        /// <summary>
        /// Receive timeout in milliseconds for the caster's reply to the connect request.
        /// </summary>
        private const int Icy200WaitTime = 2000;

        private readonly ILogger _logger;
        /// <summary>
        /// Holds RTCM chunks that arrive while RtcmDataAvailable has no subscriber; once one
        /// subscribes, they are delivered ahead of the next chunk.
        /// </summary>
        private readonly System.Collections.Generic.Queue<byte[]> _rtcmQueue;
        private readonly ISocketProvider _socketProvider;
        
        /// <summary>
        /// Latest GGA with a valid fix. It is null until one arrives, and when SendGga is set,
        /// WaitGga and the request builders depend on it.
        /// </summary>
        private NmeaStringGga _lastGga;
        private Task _readTask;
        private byte[] _recieveBuffer;
        /// <summary>
        /// Set by Disconnect and Dispose; ReadProc uses it to tell a requested stop from an
        /// unexpected one.
        /// </summary>
        private bool _shutdownFlag;
        private IStreamSocket _socket;

        public NTripAuthenticationType AuthenticationType { get; }

        public NetworkCredential Credentials { get; }

        public INmeaGnssDevice GgaProvider { get; }

        public byte[] HostAddress { get; }

        /// <summary>
        /// The caster address as the user entered it, before it was resolved to <see cref="HostAddress"/>.
        /// </summary>
        public string? HostName { get; init; }

        public int Port { get; set; }

        public string Mountpoint { get; }

        public bool SendGga { get; }

        /// <summary>
        /// Whether the socket is connected to the caster.
        /// </summary>
        public bool IsConnected => _socket?.Connected == true;

        /// <summary>
        /// Whether the stream talks to the caster through TLS/SSL, started once the socket is
        /// connected and authenticated for <see cref="HostName"/>.
        /// </summary>
        public bool UseTlsSsl { get; }

        public void Dispose()
        {
            _shutdownFlag = true;
            if (_socket.Connected)
            {
                _socket.Shutdown();
            }

            // Blocks until the read task has finished, so Disconnected has already been raised
            // when Dispose returns.
            _readTask?.Wait();
        }

        public event EventHandler<NtripStreamDisconnectedEventArgs> Disconnected;
        public event EventHandler<RtcmDataAvailableEventArgs> RtcmDataAvailable;

        /// <summary>
        /// Hooks the GPS device to listen for GGA strings.
        /// </summary>
        private void HookGga()
        {
            GgaProvider.GgaReceived += OnGgaStringReceived;
        }

        /// <summary>
        /// Event handler for listening for GGA strings.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="GARRINIX.Nmea.NmeaGgaStringEventArgs"/> instance containing the event data.</param>
        private void OnGgaStringReceived(object sender, NmeaGgaStringEventArgs e)
        {
            // 0 indicates invalid
            if (e.GgaString.FixQuality != Positioning.FixQuality.Invalid)
                _lastGga = e.GgaString;
        }

        public async Task ConnectAsync()
        {
            await InitializeConnection(_socketProvider);
        }

        /// <summary>
        /// The order matters. The socket connects first, then the GGA is awaited, then the request
        /// goes out, and reading starts only after the caster has accepted the request, so
        /// WaitIcy200 and ReadProc never read the socket at the same time.
        /// </summary>
        private async Task InitializeConnection(ISocketProvider socketProvider)
        {
            // Cleared on each attempt so that a stop requested on an earlier connection does not
            // carry over into this one.
            _shutdownFlag = false;
            await InitializeSocket(socketProvider);

            if (SendGga)
            {
                await WaitGga();
            }

            switch (AuthenticationType)
            {
                case NTripAuthenticationType.None:
                    await InitializeConnection_AuthNone();
                    break;

                case NTripAuthenticationType.Basic:
                    await InitializeConnection_AuthBasic();
                    break;

                case NTripAuthenticationType.Digest:
                    await InitializeConnection_AuthDigest();
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(AuthenticationType));
            }

            InitializeReadTask();
        }

        private void InitializeReadTask()
        {
            // _readTask completes when reading ends, and holds any exception thrown inside
            // ReadProc.
            _readTask = Task.Run(ReadProc);
        }

        private async Task ReadProc()
        {
            _logger.Debug("Starting NTRIP socket read thread");
            // During streaming, each read waits up to 4.5 s, longer than the 2 s allowed for the
            // handshake reply.
            _socket.ReceiveTimeout = 4500;
            var timer = new Stopwatch();
            var byteCounter = 0;
            try
            {
                while (_socket.Connected)
                {
                    var bytesRead = await _socket.ReceiveAsync(_recieveBuffer);
                    // Zero bytes means the caster closed the connection.
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    byteCounter += bytesRead;

                    // Each chunk is copied out, because the next read reuses _recieveBuffer while
                    // subscribers may keep the array.
                    var rtcmData = new byte[bytesRead];

                    Array.Copy(_recieveBuffer, rtcmData, bytesRead);

                    OnRtcmDataAvailable(rtcmData);

                    // The stopwatch is not running before the first chunk, so the first chunk logs
                    // at once. After that, a summary is logged whenever a chunk arrives more than
                    // 5 s after the previous log.
                    if (timer.Elapsed.TotalSeconds > 5 || !timer.IsRunning)
                    {
                        _logger.DebugFormatted("Received {0} bytes from the ntrip stream over last {1} seconds", byteCounter, timer.Elapsed.TotalSeconds);
                        timer.Restart();
                        byteCounter = 0;
                    }

                    //if we have disconnected from the GPS device exit
                    if (GgaProvider != null && !GgaProvider.IsEnabled)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }
            finally
            {
                // Still connected, with no shutdown asked for, means the loop ended on its own
                // (device disabled or error). Disconnect sets the flag to true, and resetting it to
                // false makes this end count as unexpected.
                if (_socket.Connected && !_shutdownFlag)
                {
                    Disconnect();
                    _shutdownFlag = false;
                }

                // For example, a zero-byte read from the caster leaves the flag false, so
                // Unexpected is true; after a call to Disconnect the flag is true and Unexpected
                // is false.
                OnDisconnected(!_shutdownFlag);
                _logger.Debug("Exiting NTRIP read thread");
            }
        }

        private async Task InitializeSocket(ISocketProvider socketProvider)
        {
            _recieveBuffer = new byte[BufferSize];
            _socket = socketProvider.CreateStream();
            await _socket.ConnectAsync(HostAddress, Port);
            if (UseTlsSsl)
            {
                // TLS is negotiated on the socket that is already connected, with HostName passed
                // as the name to authenticate.
                await _socket.AuthenticateAsClientAsync(HostName);
            }
        }

        private async Task InitializeConnection_AuthNone()
        {
            // With SendGga, the request carries the raw string of the last GGA, which WaitGga has
            // ensured is non-null.
            var request = SendGga ? NtripUtil.CreateRequestGga(Mountpoint, _lastGga.RawString, NtripSourceTable.GetKey(HostAddress, Port)) : NtripUtil.CreateRequest(Mountpoint, NtripSourceTable.GetKey(HostAddress, Port));
            await _socket.SendAsync(request);
            await WaitIcy200();
        }

        /// <summary>
        /// Sends a complete new GGA request built from the current _lastGga, so a GGA must have
        /// arrived first.
        /// </summary>
        public async Task SendGgaData()
        {
            var request = NtripUtil.CreateRequestGga(Mountpoint, _lastGga.RawString, NtripSourceTable.GetKey(HostAddress, Port));
            await _socket.SendAsync(request);
        }

        private async Task InitializeConnection_AuthBasic()
        {
            // Same as the request without authentication, but with the stored user name and
            // password; SendGga again decides whether the GGA is included.
            var request = SendGga ? NtripUtil.CreateRequestGgaAuth(Mountpoint, Credentials.UserName, Credentials.Password, _lastGga.RawString, NtripSourceTable.GetKey(HostAddress, Port)) : NtripUtil.CreateRequestAuth(Mountpoint, Credentials.UserName, Credentials.Password, NtripSourceTable.GetKey(HostAddress, Port));
            await _socket.SendAsync(request);
            await WaitIcy200();
        }

        private Task InitializeConnection_AuthDigest()
        {
            throw new NotImplementedException("Digest authentication is not supported yet.");
        }

        private void OnDisconnected(bool unexpected)
        {
            Disconnected?.Invoke(this, new NtripStreamDisconnectedEventArgs(unexpected));
        }

        /// <summary>
        /// Recursive calls for queued chunks go straight to the handler branch, so queued data is
        /// delivered in arrival order before the new chunk. An exception from a subscriber is
        /// logged at debug level and swallowed, so the read loop keeps running.
        /// </summary>
        private void OnRtcmDataAvailable(byte[] data)
        {
            var handler = this.RtcmDataAvailable;
            if (handler != null)
            {
                while (_rtcmQueue.Any())
                {
                    OnRtcmDataAvailable(_rtcmQueue.Dequeue());
                }

                try
                {
                    handler(this, new RtcmDataAvailableEventArgs(data));
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex.Message, ex);
                }
            }
            else
            {
                _rtcmQueue.Enqueue(data);
            }
        }

        private async Task WaitGga()
        {
            // Polls every 50 ms for up to 50 rounds, stopping early once OnGgaStringReceived
            // stores a valid fix.
            for (var elapsedWaitCycles = 0; _lastGga == null && elapsedWaitCycles < GgaSleepCycleTime; elapsedWaitCycles++)
            {
                await Task.Delay(GgaSleepCycleTime);
            }

            if (_lastGga == null)
            {
                throw new TimeoutException(Resources.FailedToReceiveGga);
            }
        }

        private async Task WaitIcy200()
        {
            try
            {
                // Only one read is made, so the status line must arrive in the first chunk. The
                // 401 check runs before the success check.
                _socket.ReceiveTimeout = Icy200WaitTime;
                var count = await _socket.ReceiveAsync(_recieveBuffer);
                var response = Encoding.UTF8.GetString(_recieveBuffer, 0, count);
                _logger.DebugFormatted("NTRIP Icy200 response: {0}", response);
                if (response.Contains("401 Unauthorized"))
                {
                    throw new Exception(Resources.NtripUnauthorized);
                }

                if (response.StartsWith("ICY 200 OK"))
                {
                    return;
                }

                
                // Receiving the source table instead of a stream is reported as an invalid mount
                // point.
                if (response.StartsWith("SOURCETABLE 200 OK"))
                {
                    throw new Exception(Resources.InvalidMountpointError, new InvalidDataException(Resources.InvalidMountPointException + response));
                }

                throw new IOException(Resources.FailedToInitiateNtripConnection, new InvalidDataException("Invalid server reply:\\n" + response));
            }
            catch (Exception ex)
            {
                // Also writes the exception to the console before it propagates to the caller of
                // ConnectAsync.
                Console.WriteLine(ex);
                throw;
            }
        }

        public void Disconnect()
        {
            // Sets the stop flag and unhooks GGA before shutting the socket down, so ReadProc's
            // finally block treats the end as requested.
            _shutdownFlag = true;
            if (GgaProvider != null)
            {
                GgaProvider.GgaReceived -= OnGgaStringReceived;
            }
            if (_socket.Connected)
            {
                _socket.Shutdown();
            }
        }
        public async Task<bool> TryReconnect()
        {
            try
            {
                if (_socket.Connected)
                {
                    Disconnect();
                }
                // The old read loop ends before the socket is replaced, so it never reads from or
                // shuts down the new one. Its own failure is not this reconnect's.
                if (_readTask != null)
                    await Task.WhenAny(_readTask);
                // Disconnect, above or at the end of the read loop, unhooked the GGA handler; it is
                // hooked again so that _lastGga, and the GGA sent to the caster, follow the fix.
                if (SendGga)
                {
                    // Removing the handler first keeps it from being attached twice when the read
                    // loop ended without calling Disconnect.
                    GgaProvider.GgaReceived -= OnGgaStringReceived;
                    HookGga();
                }
                // Any failure here, including WaitIcy200 rejecting the request, becomes a false
                // result instead of an exception.
                await InitializeConnection(_socketProvider);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public NtripStream(byte[] hostAddress, int port, string mountpoint, ISocketProvider socketProvider, NTripAuthenticationType authenticationType, NetworkCredential credentials, bool sendGga, INmeaGnssDevice ggaProvider, ILogger logger, bool sslTls = false)
        {
            // Rejects sendGga without a provider. GGA is hooked in the constructor, so _lastGga
            // can start filling before ConnectAsync is called.
            if (sendGga && ggaProvider == null)
            {
                throw new ArgumentException("GgaProvider cannot be null when SendGga is set to true.");
            }

            _rtcmQueue = new System.Collections.Generic.Queue<byte[]>();
            _socketProvider = socketProvider;
            _logger = logger;
            AuthenticationType = authenticationType;
            Credentials = credentials;
            GgaProvider = ggaProvider;
            HostAddress = hostAddress;
            Mountpoint = mountpoint;
            Port = port;
            SendGga = sendGga;
            UseTlsSsl = sslTls;

            if (sendGga)
            {
                HookGga();
            }
        }

        /// <summary>
        /// Convenience overloads that never send GGA; the shorter one also uses no authentication.
        /// </summary>
        public NtripStream(byte[] hostAddress, int port, string mountpoint, ISocketProvider socketProvider, NTripAuthenticationType authenticationType, NetworkCredential credentials, ILogger logger) : this(hostAddress, port, mountpoint, socketProvider, authenticationType, credentials, false, null, logger)
        {
        }

        public NtripStream(byte[] hostAddress, int port, string mountpoint, ISocketProvider socketProvider, ILogger logger) : this(hostAddress, port, mountpoint, socketProvider, NTripAuthenticationType.None, null, false, null, logger)
        {
        }
    }

        public class RtcmDataAvailableEventArgs : EventArgs
    {
        public RtcmDataAvailableEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; set; }
    }

    public class NtripStreamDisconnectedEventArgs : EventArgs
    {
        public NtripStreamDisconnectedEventArgs(bool unexpected)
        {
            Unexpected = unexpected;
        }

        public bool Unexpected { get; set; }
    }
}
