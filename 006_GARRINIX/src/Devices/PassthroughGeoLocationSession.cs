/*
 * Exposes a locator's positions as an observable that hands the latest value to each new
 * subscriber. The subject starts with the locator's last received position. The event subscription
 * then pushes that position again and every PositionChanged position after it. Dispose detaches
 * the event handler before disposing the subject.
 */
using GARRINIX.Positioning;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace GARRINIX.Devices;

public sealed class PassthroughGeoLocationSession : IGeoLocationSession
{
  private readonly IGeoLocator _locator;
  private readonly BehaviorSubject<GnssPosition> _observable;
  private readonly IDisposable _subscription;

  public PassthroughGeoLocationSession(IGeoLocator locator)
  {
    _locator = locator;
    _observable = new BehaviorSubject<GnssPosition>(_locator.LastReceivedPosition);
    _subscription = Observable
      .FromEventPattern<GnssPositionReceivedEventArgs>(h => _locator.PositionChanged += h, h => _locator.PositionChanged -= h)
      .Select(p => p.EventArgs.Position)
      .StartWith(_locator.LastReceivedPosition)
      .Subscribe(p => _observable.OnNext(p));
  }

  public void Dispose()
  {
    _subscription.Dispose();
    _observable.Dispose();
  }

  public IObservable<GnssPosition> PositionCaptured => _observable;

  public GnssPosition LastPosition => _locator.LastReceivedPosition;
}
