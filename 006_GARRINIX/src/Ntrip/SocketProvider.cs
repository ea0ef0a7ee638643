/*
 * Supplies the NTRIP code with TCP stream sockets that can carry TLS. StreamSocketWrapper owns one
 * IPv4 socket. Callers connect it and may then call AuthenticateAsClientAsync to layer an
 * SslStream over it. After that, the async send and receive go through the TLS stream, while the
 * synchronous Send and Receive keep using the raw socket. Turning a caster address into address
 * bytes is left to subclasses through GetHostAddress.
 */
using LorroMex.IO;
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace GARRINIX.Ntrip
{
    public abstract class SocketProvider : ISocketProvider
    {
        public abstract byte[] GetHostAddress(string casterAddress);

        /// <summary>
        /// Each call returns a new, unconnected wrapper; no socket is shared between wrappers.
        /// </summary>
        public IStreamSocket CreateStream()
        {
            return new StreamSocketWrapper();
        }

        public class StreamSocketWrapper : IStreamSocket
        {
            private readonly Socket _internalSocket;
            private SslStream? _sslStream;

            public StreamSocketWrapper()
            {
                _internalSocket = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.Tcp);
            }

            public bool Connected => _internalSocket.Connected;

            /// <summary>
            /// Socket.ReceiveTimeout governs the synchronous Receive only; ReceiveAsync does not
            /// observe it.
            /// </summary>
            public int ReceiveTimeout
            {
                get => _internalSocket.ReceiveTimeout;
                set => _internalSocket.ReceiveTimeout = value;
            }

            /// <summary>
            /// The socket is created as InterNetwork, so the address bytes must form a four-byte
            /// IPv4 address.
            /// </summary>
            public void Connect(byte[] ipAddress, int port)
            {
                _internalSocket.Connect(
                    new IPAddress(ipAddress),
                    port);
            }

            public Task ConnectAsync(byte[] ipAddress, int port)
            {
                return _internalSocket.ConnectAsync(
                    new IPAddress(ipAddress),
                    port);
            }

            /// <summary>
            /// Must follow a completed connect, since NetworkStream needs a connected socket.
            /// targetHost is the name checked against the server's certificate.
            /// </summary>
            public Task AuthenticateAsClientAsync(string targetHost)
            {
                _sslStream = new SslStream(new NetworkStream(_internalSocket));
                return _sslStream.AuthenticateAsClientAsync(targetHost);
            }

            public int Receive(byte[] buffer)
            {
                return _internalSocket.Receive(buffer);
            }

            public Task<int> ReceiveAsync(byte[] buffer)
            {
                // When no TLS stream exists, ?. yields a null task and ?? falls back to the raw
                // socket.
                return _sslStream?.ReadAsync(buffer, 0, buffer.Length) ?? _internalSocket.ReceiveAsync(
                    new ArraySegment<byte>(buffer),
                    SocketFlags.None);
            }

            public int Send(byte[] buffer)
            {
                return _internalSocket.Send(buffer);
            }

            public async Task<int> SendAsync(byte[] buffer)
            {
                if (_sslStream == null)
                {
                    return await _internalSocket.SendAsync(
                        new ArraySegment<byte>(buffer),
                        SocketFlags.None);
                }

                // Stream writes report no byte count, so the full buffer length is returned once
                // the write completes.
                await _sslStream.WriteAsync(buffer, 0, buffer.Length);
                return buffer.Length;
            }

            public void Shutdown()
            {
                _internalSocket.Shutdown(SocketShutdown.Both);
            }
        }
    }
}
