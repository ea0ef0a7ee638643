// Stand-in for an NTRIP caster (a server), listening on 127.0.0.1 only: it serves a source table,
// checks Basic credentials for its mount point, answers "ICY 200 OK", keeps the GGA sentences a
// client sends and streams to every connected client the RTCM bytes it is given. Given a certificate,
// it talks TLS; it keeps the first bytes each client sends, before any TLS is unwrapped.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galsanex.Tests.Gnss;

public sealed class NtripCasterStandIn : IAsyncDisposable
{
    /// <summary>
    /// Port 0 makes the system pick a free port. Port reads the chosen port back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Maps each authenticated client to the stream it is read and written through, which is the
    /// TLS stream when a certificate is given.
    /// </summary>
    private readonly ConcurrentDictionary<TcpClient, Stream> _streaming = new();
    private readonly string _mountPoint;
    private readonly string _authorization;
    private readonly X509Certificate2? _certificate;

    public NtripCasterStandIn(string mountPoint, string user, string password, X509Certificate2? certificate = null)
    {
        _certificate = certificate;
        _mountPoint = mountPoint;
        // This is the full header value a client must send. Serve compares it character for
        // character.
        _authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{user}:{password}"));
        _listener.Start();
        // The accept loop runs in the background for the life of the object, until DisposeAsync
        // cancels it.
        Task.Run(AcceptLoop);
    }

    public byte[] Address => IPAddress.Loopback.GetAddressBytes();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Number of stream connections accepted with good credentials.
    /// </summary>
    public int StreamConnections;

    public ConcurrentQueue<string> GgaSentences { get; } = new();

    public ConcurrentQueue<byte[]> FirstBytes { get; } = new();

    /// <summary>
    /// A single STR line for the mount point, then the caster line and the end marker. The 1 after
    /// the coordinates is the NMEA-required flag the tests read as NmeaRequired.
    /// </summary>
    public string SourceTable =>
        $"STR;{_mountPoint};Local;RTCM 3.2;1004(1),1012(1);2;GPS+GLO;LOCAL;USA;45.50;-122.25;1;0;sNTRIP;none;B;N;9600;\r\n" +
        "CAS;127.0.0.1;0;LOCAL;Stand-in;0;USA;45.50;-122.25;\r\n" +
        "ENDSOURCETABLE\r\n";

    /// <summary>
    /// Sends correction bytes to every connected client.
    /// </summary>
    public async Task Send(byte[] rtcm)
    {
        // Writes go to one client at a time, each awaited before the next.
        foreach (var stream in _streaming.Values)
        {
            await stream.WriteAsync(rtcm);
        }
    }

    /// <summary>
    /// Closes every stream connection, as a caster that drops its clients.
    /// </summary>
    public void DropClients()
    {
        // Takes a snapshot of the keys first. Closing a client ends its Serve read, and Serve's
        // finally removes the client again with no effect.
        foreach (var client in _streaming.Keys.ToList())
        {
            _streaming.TryRemove(client, out _);
            client.Close();
        }
    }

    public async Task WaitForStreamConnections(int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Also waits for _streaming to hold a client, because the counter is raised before the
        // stream is registered. A Send made in that gap would reach nobody.
        while (Volatile.Read(ref StreamConnections) < count || _streaming.Count == 0)
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"Only {StreamConnections} stream connections");
            }

            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels first so that the exception filters in AcceptLoop and Serve see the stop and end
        // quietly.
        _stop.Cancel();
        _listener.Stop();
        DropClients();
        await Task.Yield();
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Each accepted client is served on its own task, so the loop returns to accepting
                // at once.
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        Stream stream = client.GetStream();
        var buffer = new byte[4096];
        var request = new StringBuilder();
        try
        {
            // Peek leaves the bytes in the socket, so the TLS handshake or the HTTP request below
            // still reads them in full.
            FirstBytes.Enqueue(buffer[..await client.Client.ReceiveAsync(buffer, SocketFlags.Peek, _stop.Token)]);
            if (_certificate != null)
            {
                var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(_certificate);
                stream = tls;
            }

            // Reads until the blank line that ends the request headers. A zero-byte read means the
            // client closed first.
            while (!request.ToString().Contains("\r\n\r\n"))
            {
                var count = await stream.ReadAsync(buffer, _stop.Token);
                if (count == 0)
                {
                    client.Close();
                    return;
                }

                request.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }

            var text = request.ToString();
            // For a request line such as "GET /LOCAL01 HTTP/1.1", the second token with its slash
            // removed is the mount point.
            var mountPoint = text.Split(' ')[1].TrimStart('/');
            var authorization = text.Split("\r\n").FirstOrDefault(l => l.StartsWith("Authorization: "))?.Substring("Authorization: ".Length);
            // Any other mount point, including an empty one, gets the source table and the
            // connection is closed.
            if (mountPoint != _mountPoint)
            {
                await Reply(stream, "SOURCETABLE 200 OK\r\nServer: NTRIP stand-in\r\nContent-Type: text/plain\r\n\r\n" + SourceTable);
                client.Close();
                return;
            }

            if (authorization != _authorization)
            {
                await Reply(stream, "HTTP/1.1 401 Unauthorized\r\n\r\n");
                client.Close();
                return;
            }

            // Credentials are checked before the client is counted or registered, so a refused
            // client never raises StreamConnections.
            await Reply(stream, "ICY 200 OK\r\n\r\n");
            Interlocked.Increment(ref StreamConnections);
            _streaming[client] = stream;
            // A GGA sentence can arrive with the request itself, so the request text is scanned as
            // well as every later read.
            KeepGga(text);
            while (true)
            {
                var count = await stream.ReadAsync(buffer, _stop.Token);
                if (count == 0)
                {
                    break;
                }

                KeepGga(Encoding.ASCII.GetString(buffer, 0, count));
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested || !client.Connected)
        {
        }
        catch (Exception e) when (e is IOException or AuthenticationException)
        {
        }
        finally
        {
            // Runs on every exit, whether normal, refused or failed, so a closed client never
            // stays in the map that Send writes to.
            _streaming.TryRemove(client, out _);
            client.Close();
        }
    }

    private void KeepGga(string text)
    {
        // Only lines that start with "$" and contain "GGA," are kept. Other text in a read is
        // ignored.
        foreach (var line in text.Split("\r\n").Where(l => l.StartsWith("$") && l.Contains("GGA,")))
        {
            GgaSentences.Enqueue(line);
        }
    }

    private static Task Reply(Stream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();
}
