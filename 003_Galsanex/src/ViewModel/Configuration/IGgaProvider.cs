using System;
using GARRINIX.Nmea;

namespace Galsanex.Events;

/// <summary>
/// Source of GGA sentences, e.g. a receiver or a screen that forwards a receiver's sentences to an
/// NTRIP stream.
/// </summary>
public interface IGgaProvider
{
    event EventHandler<NmeaGgaStringEventArgs>? GgaReceived;
}
