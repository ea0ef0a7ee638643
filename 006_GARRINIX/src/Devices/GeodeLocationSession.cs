/*
 * Contracts for starting capture or navigation sessions asynchronously; each session is disposable
 * and publishes captured GNSS positions through an observable.
 */
using System;
using System.Threading.Tasks;
using LorroMex.Logging;
using Microsoft.Extensions.ObjectPool;

namespace GARRINIX.Devices;

public interface IGeoLocationSession : IDisposable
{
	IObservable<Positioning.GnssPosition> PositionCaptured { get; }
}

public interface IGeoLocationSessionProvider
{
	Task<IGeoLocationSession> StartCaptureSession();
	Task<IGeoLocationSession> StartNavigationSession();
}
