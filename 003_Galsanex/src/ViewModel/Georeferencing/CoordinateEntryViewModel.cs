/*
 * Turns two typed ordinates and an optional UTM zone into a project position and hands it to the
 * placePoint callback. InitializeAsync asks the context how the active coordinate system should be
 * entered: the field names, geographic or projected, and whether a zone is needed. Until it
 * finishes, input is read as latitude and longitude. Every text setter calls NotifyInputChanged,
 * which re-raises all derived properties and the command's can-execute state. Those properties
 * re-parse the text on each read instead of caching a result.
 */
using CommunityToolkit.Mvvm.Input;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Georeferencing;

public class CoordinateEntryViewModel : ViewModelBase
{
	/// <summary>
	/// Both limits apply only in geographic mode: the first ordinate is checked against 90 and the
	/// second against 180.
	/// </summary>
	private const double MaxLatitude = 90;
	private const double MaxLongitude = 180;

	private readonly Action<double, double> _placePoint;
	private readonly CoordinateEntryContext _context;
	private readonly IAppSettings _settings;

	private RelayCommand? _placeCommand;
	private bool _showZoneEntry;
	private string _ordinate1Text = string.Empty;
	private string _ordinate2Text = string.Empty;
	private string _zoneText = string.Empty;
	/// <summary>
	/// Starts true, so any text typed before InitializeAsync completes is parsed as latitude and
	/// longitude.
	/// </summary>
	private bool _isGeographic = true;
	private string _ordinate1Name = StringResources.Latitude;
	private string _ordinate2Name = StringResources.Longitude;

	public CoordinateEntryViewModel(Action<double, double> placePoint, CoordinateEntryContext context, IAppSettings settings)
	{
		_placePoint = placePoint ?? throw new ArgumentNullException(nameof(placePoint));
		_context = context ?? throw new ArgumentNullException(nameof(context));
		_settings = settings ?? throw new ArgumentNullException(nameof(settings));
	}

	public string Ordinate1Name
	{
		get => _ordinate1Name;
		private set => SetProperty(ref _ordinate1Name, value);
	}

	public string Ordinate2Name
	{
		get => _ordinate2Name;
		private set => SetProperty(ref _ordinate2Name, value);
	}

	public bool ShowZoneEntry
	{
		get => _showZoneEntry;
		private set => SetProperty(ref _showZoneEntry, value);
	}

	public string Ordinate1Text
	{
		get => _ordinate1Text;
		set
		{
			if (SetProperty(ref _ordinate1Text, value))
			{
				NotifyInputChanged();
			}
		}
	}

	public string Ordinate2Text
	{
		get => _ordinate2Text;
		set
		{
			if (SetProperty(ref _ordinate2Text, value))
			{
				NotifyInputChanged();
			}
		}
	}

	public string ZoneText
	{
		get => _zoneText;
		set
		{
			if (SetProperty(ref _zoneText, value))
			{
				NotifyInputChanged();
			}
		}
	}

	public string CoordinateSystemHint
	{
		get => string.Format(CultureInfo.CurrentCulture, StringResources.GcpCoordinatesCrsFormat, _context.CoordinateSystemName);
	}

	public bool IsValid
	{
		get => ParsedPosition != null;
	}

	public bool IsOrdinate1Invalid
	{
		get => !string.IsNullOrWhiteSpace(Ordinate1Text) && ParseOrdinate1() == null;
	}

	public bool IsOrdinate2Invalid
	{
		get => !string.IsNullOrWhiteSpace(Ordinate2Text) && ParseOrdinate2() == null;
	}

	public bool IsZoneInvalid
	{
		// An empty zone does not count as invalid here; ValidationMessage reports it separately as
		// required once both ordinates parse.
		get => ShowZoneEntry && !string.IsNullOrWhiteSpace(ZoneText) && CoordinateEntryContext.ParseUtmZone(ZoneText) is { IsSuccess: false };
	}

	public string ValidationMessage
	{
		get
		{
			if (IsOrdinate1Invalid)
			{
				// A first ordinate that failed the ±90 check but still reads through
				// ParseCoordinate to a magnitude within 180 gets the hint that a longitude was
				// typed. This check uses ParseCoordinate only, not the invariant-decimal fallback.
				if (_isGeographic
					&& GnssPosition.ParseCoordinate(Ordinate1Text) is { } longitude
					&& Math.Abs(longitude) <= MaxLongitude)
				{
					return StringResources.GcpLatitudeLooksLikeLongitude;
				}

				return _isGeographic ? StringResources.GcpLatitudeOutOfRange : StringResources.Validation_InvalidInput;
			}

			if (IsOrdinate2Invalid)
			{
				return _isGeographic ? StringResources.GcpLongitudeOutOfRange : StringResources.Validation_InvalidInput;
			}

			if (IsZoneInvalid)
			{
				return CoordinateEntryContext.ParseUtmZone(ZoneText).Error ?? string.Empty;
			}

			// The checks run in a fixed order, so an error on a specific field wins over the
			// missing-zone message.
			if (ShowZoneEntry && string.IsNullOrWhiteSpace(ZoneText) && ParseOrdinate1() != null && ParseOrdinate2() != null)
			{
				return StringResources.Validation_UtmZoneRequired;
			}

			return string.Empty;
		}
	}

	public Point3D? ParsedPosition
	{
		get
		{
			if (ParseOrdinate1() is not { } ordinate1 || ParseOrdinate2() is not { } ordinate2)
			{
				return null;
			}

			// The zone is parsed even when zone entry is hidden; a failed parse then just passes a
			// null zone number. The last argument is true only for the letter S or s.
			var (zoneValid, zoneNumber, zoneLetter, _) = CoordinateEntryContext.ParseUtmZone(ZoneText);

			if (ShowZoneEntry && !zoneValid)
			{
				return null;
			}

			return _context.ToProjectGeographic(ordinate1, ordinate2, null, zoneValid ? zoneNumber : null, zoneLetter is 'S' or 's');
		}
	}

	public Point2D? PreviewPosition
	{
		get => ParsedPosition is { } position ? new Point2D(position.X, position.Y) : null;
	}

	public RelayCommand PlaceCommand
	{
		// Created on first use, including the first NotifyInputChanged, so it always exists before
		// its can-execute state is refreshed.
		get => _placeCommand ??= new RelayCommand(Place, () => IsValid);
	}

	public async Task InitializeAsync()
	{
		// ConfigureAwait(true) resumes on the captured context, so the property-changed events
		// below are raised there.
		var display = await _context.ConfigureAsync(_settings.CoordinateSystemSettings, null).ConfigureAwait(true);

		Ordinate1Name = display.Ordinate1Name;
		Ordinate2Name = display.Ordinate2Name;
		ShowZoneEntry = display.ShowZoneEntry;
		_isGeographic = display.IsGeographic;
		// A null zone string leaves whatever zone the user already typed in place.
		if (display.ZoneString is not null)
		{
			ZoneText = display.ZoneString;
		}

		OnPropertyChanged(nameof(CoordinateSystemHint));
		// Re-notifies even when no text changed, because switching _isGeographic can change the
		// parse result of the existing text.
		NotifyInputChanged();
	}

	public void Clear()
	{
		// The zone text is kept, so the next entry reuses the same zone.
		Ordinate1Text = string.Empty;
		Ordinate2Text = string.Empty;
	}

	private void Place()
	{
		if (ParsedPosition is { } position)
		{
			// The callback gets Y first and X second.
			_placePoint(position.Y, position.X);
		}
	}

	private double? ParseOrdinate1()
	{
		return ParseOrdinate(Ordinate1Text, MaxLatitude);
	}

	private double? ParseOrdinate2()
	{
		return ParseOrdinate(Ordinate2Text, MaxLongitude);
	}

	private double? ParseOrdinate(string text, double geographicLimit)
	{
		if (!_isGeographic)
		{
			// Projected values use the current culture. IsFinite rejects the NaN and infinity
			// symbols that TryParse would otherwise accept.
			return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var projectedValue) && double.IsFinite(projectedValue)
				? projectedValue
				: null;
		}

		// ParseCoordinate is tried first, then a dot-decimal parse that ignores the culture. A NaN
		// result fails the range comparison, and so does -91 against the latitude limit; both give
		// null.
		double? parsed = GnssPosition.ParseCoordinate(text) ?? ParseInvariantDecimal(text);
		return parsed is { } value && Math.Abs(value) <= geographicLimit ? parsed : null;
	}

	private static double? ParseInvariantDecimal(string text)
	{
		return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
	}

	private void NotifyInputChanged()
	{
		OnPropertyChanged(nameof(ParsedPosition));
		OnPropertyChanged(nameof(IsValid));
		OnPropertyChanged(nameof(IsOrdinate1Invalid));
		OnPropertyChanged(nameof(IsOrdinate2Invalid));
		OnPropertyChanged(nameof(IsZoneInvalid));
		OnPropertyChanged(nameof(ValidationMessage));
		OnPropertyChanged(nameof(PreviewPosition));
		PlaceCommand.NotifyCanExecuteChanged();
	}
}
