/*
 * Holds one control point's pairing of an image pixel with a map latitude and longitude, plus how
 * the map point was obtained and its fit residual. State changes through the Set and Clear
 * methods, which go through private setters. Those setters raise change notices for the derived
 * flags and display strings. ToGroundControlPoint turns a complete pairing into a pixel,
 * longitude, latitude record.
 */
using DorneBex.DataSync.Georeferencing;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Globalization;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Georeferencing;

public class GcpItemViewModel : ViewModelBase
{
	/// <summary>
	/// Zero-based; DisplayLabel adds one, so index 0 shows as "GCP 1".
	/// </summary>
	private int _index;
	private double? _pixelX;
	private double? _pixelY;
	private double? _latitude;
	private double? _longitude;
	private GcpInputMethod? _method;
	private string? _sourceRecordId;
	private string? _sourceRecordName;
	private double? _residualPixels;
	private GcpResidualState _residualState;
	private bool _isActive;

	public GcpItemViewModel(int index)
	{
		_index = index;
	}

	public int Index
	{
		get => _index;
		set
		{
			if (SetProperty(ref _index, value))
			{
				OnPropertyChanged(nameof(DisplayLabel));
			}
		}
	}

	public string DisplayLabel
	{
		get => $"GCP {Index + 1}";
	}

	/// <summary>
	/// Gets the title of this target, marked as in progress while it is still being captured.
	/// </summary>
	public string StatusTitle
	{
		get => IsInProgress
			? string.Format(StringResources.GcpInProgressTitleFormat, DisplayLabel)
			: DisplayLabel;
	}

	/// <summary>
	/// Gets whether this target has begun capture but is not complete.
	/// </summary>
	public bool IsInProgress
	{
		get => IsActive && !IsComplete;
	}

	public double? PixelX
	{
		get => _pixelX;
		private set
		{
			// SetImagePoint assigns X and then Y, so the notices fire once for each. HasImagePoint
			// becomes true only after both are set.
			if (SetProperty(ref _pixelX, value))
			{
				NotifyImagePointChanged();
			}
		}
	}

	public double? PixelY
	{
		get => _pixelY;
		private set
		{
			if (SetProperty(ref _pixelY, value))
			{
				NotifyImagePointChanged();
			}
		}
	}

	public double? Latitude
	{
		get => _latitude;
		private set
		{
			if (SetProperty(ref _latitude, value))
			{
				NotifyMapPointChanged();
			}
		}
	}

	public double? Longitude
	{
		get => _longitude;
		private set
		{
			if (SetProperty(ref _longitude, value))
			{
				NotifyMapPointChanged();
			}
		}
	}

	public GcpInputMethod? Method
	{
		get => _method;
		private set => SetProperty(ref _method, value);
	}

	public string? SourceRecordId
	{
		get => _sourceRecordId;
		private set => SetProperty(ref _sourceRecordId, value);
	}

	public string? SourceRecordName
	{
		get => _sourceRecordName;
		private set => SetProperty(ref _sourceRecordName, value);
	}

	public string MethodDisplay
	{
		// A record name takes priority over the method's display name. When neither is set, the
		// result is an empty string.
		get => SourceRecordName ?? Method?.GetDisplayName() ?? string.Empty;
	}

	public double? ResidualPixels
	{
		get => _residualPixels;
		private set
		{
			if (SetProperty(ref _residualPixels, value))
			{
				OnPropertyChanged(nameof(ResidualDisplay));
			}
		}
	}

	public GcpResidualState ResidualState
	{
		get => _residualState;
		private set => SetProperty(ref _residualState, value);
	}

	public bool IsActive
	{
		get => _isActive;
		set
		{
			if (SetProperty(ref _isActive, value))
			{
				OnPropertyChanged(nameof(IsInProgress));
				OnPropertyChanged(nameof(StatusTitle));
			}
		}
	}

	public bool HasImagePoint
	{
		get => PixelX.HasValue && PixelY.HasValue;
	}

	public bool HasMapPoint
	{
		get => Latitude.HasValue && Longitude.HasValue;
	}

	public bool IsComplete
	{
		get => HasImagePoint && HasMapPoint;
	}

	public string ImagePointDisplay
	{
		// F0 rounds to whole pixels (12.6 shows as 13) and formats with the current culture.
		get => HasImagePoint ? $"{PixelX:F0}, {PixelY:F0} px" : string.Empty;
	}

	public string MapPointDisplay
	{
		// Five decimals, formatted with the current culture.
		get => HasMapPoint ? $"{Latitude:F5}, {Longitude:F5}" : string.Empty;
	}

	public string ResidualDisplay
	{
		get => ResidualPixels is { } residual ? string.Create(CultureInfo.CurrentCulture, $"{ResidualPixels:F1} px") : string.Empty;
	}

	public void SetImagePoint(double pixelX, double pixelY)
	{
		PixelX = pixelX;
		PixelY = pixelY;
	}

	public void ClearImagePoint()
	{
		PixelX = null;
		PixelY = null;
	}

	public void SetMapPoint(double latitude, double longitude, GcpInputMethod? method, string? sourceRecordId = null, string? sourceRecordName = null)
	{
		Latitude = latitude;
		Longitude = longitude;
		Method = method;
		// The source record id and name are kept only for PickRecord. With any other method, the
		// values passed in are replaced with null.
		bool fromRecord = method == GcpInputMethod.PickRecord;
		SourceRecordId = fromRecord ? sourceRecordId : null;
		SourceRecordName = fromRecord ? sourceRecordName : null;
		// MethodDisplay depends on three properties whose setters do not raise it, so it is raised
		// once here.
		OnPropertyChanged(nameof(MethodDisplay));
	}

	public void ClearMapPoint()
	{
		Latitude = null;
		Longitude = null;
		Method = null;
		SourceRecordId = null;
		SourceRecordName = null;
		OnPropertyChanged(nameof(MethodDisplay));
	}

	public void SetResidual(double residualPixels, GcpResidualState state)
	{
		ResidualPixels = residualPixels;
		ResidualState = state;
	}

	public void ClearResidual()
	{
		ResidualPixels = null;
		// Clearing resets the state to Unknown as well as removing the value.
		ResidualState = GcpResidualState.Unknown;
	}

	public GroundControlPoint ToGroundControlPoint()
	{
		// Requires IsComplete; reading Value on a missing coordinate throws
		// InvalidOperationException. The record takes the pixel X and Y, then longitude before
		// latitude.
		return new(PixelX!.Value, PixelY!.Value, Longitude!.Value, Latitude!.Value);
	}

	private void NotifyImagePointChanged()
	{
		OnPropertyChanged(nameof(HasImagePoint));
		OnPropertyChanged(nameof(IsComplete));
		OnPropertyChanged(nameof(ImagePointDisplay));
		// IsInProgress and StatusTitle depend on IsComplete, so they are refreshed whenever a
		// point changes.
		OnPropertyChanged(nameof(IsInProgress));
		OnPropertyChanged(nameof(StatusTitle));
	}

	private void NotifyMapPointChanged()
	{
		OnPropertyChanged(nameof(HasMapPoint));
		OnPropertyChanged(nameof(IsComplete));
		OnPropertyChanged(nameof(MapPointDisplay));
		OnPropertyChanged(nameof(IsInProgress));
		OnPropertyChanged(nameof(StatusTitle));
	}
}
