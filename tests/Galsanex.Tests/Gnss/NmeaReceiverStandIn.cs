// Stand-in for a GNSS receiver (a device): it sits behind the data-provider interface, where the
// serial port would be, emits NMEA epochs (GGA, GSA, GSV, GST, RMC, VTG) for the position it is
// given, and keeps every byte the program sends to it (commands, RTCM corrections).
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Devices;

namespace Galsanex.Tests.Gnss;

public sealed class NmeaReceiverStandIn : IGnssDataProvider
{
    private CancellationTokenSource _running;
    private DateTime _time = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Position of the next epochs, degrees and meters above sea level.
    /// </summary>
    public double Latitude { get; set; } = 45.5;
    public double Longitude { get; set; } = -122.25;
    public double Altitude { get; set; } = 100.0;
    public int FixQuality { get; set; } = 4;

    /// <summary>
    /// When set, replaces the position of each epoch (by epoch number).
    /// </summary>
    public Func<int, (double Latitude, double Longitude, int FixQuality)> EpochPosition { get; set; }

    public TimeSpan EpochInterval { get; set; } = TimeSpan.FromMilliseconds(50);

    public ConcurrentQueue<byte[]> Received { get; } = new();

    public bool IsEnabled { get; private set; }

    public event EventHandler<GnssDataReceivedEventArgs> DataReceived;
    public event EventHandler PulseReceived { add { } remove { } }
    public event EventHandler<GnssDeviceErrorEventArgs> Error { add { } remove { } }
    public event EventHandler IsEnabledChanged;

    public Task Enable(CancellationToken? cancellationToken = null)
    {
        if (IsEnabled)
        {
            return Task.CompletedTask;
        }

        _running = new CancellationTokenSource();
        var token = _running.Token;
        IsEnabled = true;
        IsEnabledChanged?.Invoke(this, EventArgs.Empty);
        Task.Run(async () =>
        {
            for (var epoch = 0; !token.IsCancellationRequested; epoch++)
            {
                Emit(Epoch(epoch));
                await Task.Delay(EpochInterval).ConfigureAwait(false);
            }
        });
        return Task.CompletedTask;
    }

    public Task Disable()
    {
        _running?.Cancel();
        if (IsEnabled)
        {
            IsEnabled = false;
            IsEnabledChanged?.Invoke(this, EventArgs.Empty);
        }

        return Task.CompletedTask;
    }

    public Task SendCommand(string text) => SendCommand(Encoding.ASCII.GetBytes(text));

    public Task SendCommand(byte[] data)
    {
        Received.Enqueue(data);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends raw text as the receiver would, e.g. a damaged sentence.
    /// </summary>
    public void Emit(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        var buffer = MemoryPool<byte>.Shared.Rent(bytes.Length);
        bytes.CopyTo(buffer.Memory.Span);
        using var args = GnssDataReceivedEventArgs.Create(buffer, bytes.Length);
        DataReceived?.Invoke(this, args);
    }

    public void Dispose() => _running?.Cancel();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Adds the "*hh" checksum and line end to a sentence body such as "$GPGGA,...".
    /// </summary>
    public static string WithChecksum(string body)
    {
        var checksum = 0;
        foreach (var c in body.AsSpan(1))
        {
            checksum ^= c;
        }

        return $"{body}*{checksum:X2}\r\n";
    }

    private string Epoch(int epoch)
    {
        var (latitude, longitude, fix) = EpochPosition?.Invoke(epoch) ?? (Latitude, Longitude, FixQuality);
        _time = _time.AddSeconds(1);
        var time = _time.ToString("HHmmss.00", CultureInfo.InvariantCulture);
        var date = _time.ToString("ddMMyy", CultureInfo.InvariantCulture);
        var lat = FormatCoordinate(Math.Abs(latitude), 2) + (latitude < 0 ? ",S" : ",N");
        var lon = FormatCoordinate(Math.Abs(longitude), 3) + (longitude < 0 ? ",W" : ",E");
        var alt = Altitude.ToString("0.000", CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.Append(WithChecksum($"$GPGGA,{time},{lat},{lon},{fix},08,0.9,{alt},M,-19.6,M,1.0,0000"));
        sb.Append(WithChecksum("$GPGSA,A,3,02,05,12,13,15,18,24,29,,,,,1.6,0.9,1.3"));
        sb.Append(WithChecksum("$GPGSV,2,1,08,02,45,090,44,05,30,180,40,12,60,270,45,13,15,010,35"));
        sb.Append(WithChecksum("$GPGSV,2,2,08,15,50,120,42,18,25,200,38,24,70,300,46,29,10,330,30"));
        sb.Append(WithChecksum($"$GPGST,{time},0.5,0.02,0.01,45.0,0.012,0.016,0.030"));
        sb.Append(WithChecksum($"$GPRMC,{time},A,{lat},{lon},1.944,90.0,{date},,,D"));
        sb.Append(WithChecksum("$GPVTG,90.0,T,75.0,M,1.944,N,3.600,K,D"));
        return sb.ToString();
    }

    private static string FormatCoordinate(double degrees, int degreeDigits)
    {
        var whole = Math.Floor(degrees);
        var minutes = (degrees - whole) * 60;
        return whole.ToString(new string('0', degreeDigits), CultureInfo.InvariantCulture) +
               minutes.ToString("00.0000000", CultureInfo.InvariantCulture);
    }
}
