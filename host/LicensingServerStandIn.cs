// Stand-in for the licensing service: an HTTP server on this machine (127.0.0.1) that refuses
// every call with 403 Forbidden. The host points the app's licensing address at it.
using System.Net;
using System.Net.Sockets;

namespace Galsanex.Host;

public sealed class LicensingServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicensingServerStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public Uri Address { get; }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.Close();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
        }
    }

    public void Dispose() => _listener.Close();
}
