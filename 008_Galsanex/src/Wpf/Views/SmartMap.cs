using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Map;
using MapControl;

namespace Galsanex.Wpf.Views;

public class SmartMap : MapControl.Map
	{
	public SmartMap()
		{
		// The limit is read once here, so later changes to ForcedMaxZoomLevel do not reach
		// MaxZoomLevelProperty.
		SetValue(MaxZoomLevelProperty, ForcedMaxZoomLevel);
		ManipulationMode = ManipulationModes.All;
		}

	public const int SluggishPenaltySeconds = 5;

	public double ForcedMaxZoomLevel { get; set; } = 26;

	// This is not ideal, but keep track if we are currently
	// rendering slowly. This is so other animations don't have
	// all rendering normally if the map is doing that
	public bool HasRecentlyBeenSluggish
		{
		get
			{
			// While arranges keep running slow, the flag stays on whatever the penalty timer says.
			if (SluggishCount > 0)
				{
				// If we are having a rough time with rendering right now,
				// then we aren't going to be doing a more animation
				return true;
				}

			// Otherwise make sure we're back to normal before
			// permitting more animation on other screens
			if (_hasBeenSluggish)
				{
				// After the last slow event it stays on for SluggishPenaltySeconds, e.g. 5 s.
				return _lastSluggish.Elapsed.TotalSeconds < SluggishPenaltySeconds;
				}

			return false;
			}
		set
			{
			// Clearing is deferred, not refused. If the last slow event was 3.2 s ago, a recheck
			// runs in 1.8 s and the flag stays set until then.
			if (!value)
				{
				// Only turn off animations after 5 seconds of being resonable
				if (_lastSluggish.Elapsed.TotalSeconds < SluggishPenaltySeconds)
					{
					double timeLeft = SluggishPenaltySeconds - _lastSluggish.Elapsed.TotalSeconds;
					// With 0.1 s or less left the flag is cleared at once rather than scheduling a
					// near-zero delay.
					if (timeLeft > 0.1)
						{
						DebounceSluggish(timeLeft).SafeFireAndForget(App.Logger);
						return;
						}
					}
				}

			// Listeners and logs fire only on a real change, so repeated sets of the same value
			// stay quiet.
			bool changed = _hasBeenSluggish != value;
			_hasBeenSluggish = value;
			if (changed)
				{
				HasBeenSluggishChanged?.Invoke(this, EventArgs.Empty);
				}

			if (!value)
				{
				if (changed)
					{
					App.Logger.LogDebug("Sluggish time expired");
					}

				return;
				}

			if (changed)
				{
				App.Logger.LogDebug("Detected slow performance on map");
				}

			// Reset the debounce timer
			_lastSluggish.Restart();
			}
		}

	public int SluggishCount { get; private set; }

	/// <summary>
	/// Where an element on the map lies in view coordinates: its bounding box when it has one, else
	/// its rendered size centred on its location, else its rendered bounds within the map.
	/// </summary>
	public System.Windows.Rect CalculateViewportBounds(System.Windows.FrameworkElement element)
		{
		if (MapPanel.GetBoundingBox(element) is { } box && MapProjection.BoundingBoxToMap(box) is { } mapRect)
			{
			return new System.Windows.Rect(ViewTransform.MapToView(mapRect.TopLeft), ViewTransform.MapToView(mapRect.BottomRight));
			}

		var size = element.RenderSize;
		if (MapPanel.GetLocation(element) is { } location && LocationToView(location) is { } position)
			{
			return new System.Windows.Rect(position.X - size.Width / 2, position.Y - size.Height / 2, size.Width, size.Height);
			}

		return IsAncestorOf(element)
			? element.TransformToAncestor(this).TransformBounds(new System.Windows.Rect(size))
			: System.Windows.Rect.Empty;
		}

	public event EventHandler? HasBeenSluggishChanged;

	private bool _hasBeenSluggish;
	private readonly Stopwatch _lastSluggish = new Stopwatch();
	private readonly Stopwatch _timer = new Stopwatch();
	private readonly Stopwatch _touchTimer = new Stopwatch();

	protected override void OnVisualParentChanged(System.Windows.DependencyObject oldParent)
		{
		_timer.Restart();
		base.OnVisualParentChanged(oldParent);
		}

	protected override void ParentLayoutInvalidated(System.Windows.UIElement child)
		{
		base.ParentLayoutInvalidated(child);
		_timer.Restart();
		}

	protected override void OnTouchDown(TouchEventArgs e)
		{
		App.Logger.LogDebug("MAP Touch DOWN");
		base.OnTouchDown(e);
		_touchTimer.Restart();
		}

	protected override void OnManipulationStarting(ManipulationStartingEventArgs e)
		{
		App.Logger.LogDebug($"MAP Manipulation started {e.Manipulators.Count()} {e.Handled}");
		base.OnManipulationStarting(e);
		_touchTimer.Restart();
		}

	protected override void OnTouchMove(TouchEventArgs e)
		{
		base.OnTouchMove(e);
		// The gap since the last touch-down or manipulation delta tells how responsive the map is.
		// Over 80 ms counts as slow and under 5 ms as smooth; gaps in between change nothing.
		if (_touchTimer.ElapsedMilliseconds > 80)
			{
			HasRecentlyBeenSluggish = true;
			return;
			}

		if (_touchTimer.ElapsedMilliseconds < 5)
			{
			HasRecentlyBeenSluggish = false;
			}
		}

	protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
		{
		base.OnManipulationDelta(e);
		_touchTimer.Restart();
		}

	protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
		{
		_timer.Restart();
		return base.MeasureOverride(constraint);
		}

	protected override void OnViewportChanged(ViewportChangedEventArgs e)
		{
		_timer.Restart();
		base.OnViewportChanged(e);
		}

	protected override System.Windows.Size ArrangeOverride(System.Windows.Size arrangeBounds)
		{
		if (!IsVisible)
			{
			return base.ArrangeOverride(arrangeBounds);
			}
		return TrackArrangePerformance(arrangeBounds);
		}

	private System.Windows.Size TrackArrangePerformance(System.Windows.Size arrangeBounds)
		{
		var time = _timer.ElapsedMilliseconds;
		// time is how long since layout or the viewport last restarted the timer. arrangeTime
		// measures only the base arrange below.
		var elapsed = _timer.Elapsed;
		var newSize = base.ArrangeOverride(arrangeBounds);
		var arrangeTime = _timer.Elapsed - elapsed;
		
		// Both must exceed 60 ms for an arrange to count as slow.
		if (time > 60 && arrangeTime.TotalMilliseconds > 60)
			{
			HasRecentlyBeenSluggish = true;
			SluggishCount++;
			App.Logger.LogWarning($"Sluggish arrange map. Elapsed {_timer.ElapsedMilliseconds} ms arrange: {arrangeTime.TotalMilliseconds:N1} count: {SluggishCount} Last arrange: {time} ms");

			// After more than three net slow arranges, the geometry limit is halved with a floor
			// of 100, e.g. 300 to 150 to 100 (75 is clamped).
			if (SluggishCount > 3)
				{
				if (SearchableMapViewModel.MapGeometryLimit > 100)
					{
					SearchableMapViewModel.MapGeometryLimit /= 2;
					if (SearchableMapViewModel.MapGeometryLimit < 100)
						{
						App.Logger.LogError("Rendering the map is taking too long");
						SearchableMapViewModel.MapGeometryLimit = 100;
						}
					
					App.Logger.LogWarning($"Reducing map geometry limit to {SearchableMapViewModel.MapGeometryLimit}");
					AnalyticsWrapper.TrackEvent("Slow Map");
					}
				else
					{
					App.Logger.LogError("Rendering the map is slow");
					}
				}
			}
		else if (SluggishCount > 0 && arrangeTime.TotalMilliseconds < 40)
			{
			SluggishCount--;
			}

		// Signal to other animations to cut back on animations
		if (_timer.ElapsedMilliseconds > 250 && arrangeTime.TotalMilliseconds > 50)
			{
			App.Logger.LogWarning($"Sluggish map rendering detected. {_timer.ElapsedMilliseconds} ms arrange: {arrangeTime.TotalMilliseconds:N1}");
			HasRecentlyBeenSluggish = true;
			}
		
		return newSize;
		}

	private async Task DebounceSluggish(double timeRemainingSeconds)
		{
		int delay = (int)(timeRemainingSeconds * 1000);
		if (delay > 1)
			{
			await Task.Delay(delay);
			}

		// Something may already have cleared the flag during the delay.
		if (_hasBeenSluggish == false)
			{
			// Seems we aren't currently sluggish
			return;
			}
		
		// A slow event during the delay restarts the stopwatch, which keeps the flag set. Another
		// clear will have to start a new delay.
		if (_lastSluggish.Elapsed.TotalSeconds > (SluggishPenaltySeconds - 1))
			{
			HasRecentlyBeenSluggish = false;
			}
		}
	}
