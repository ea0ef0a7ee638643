/*
 * Prepares a manual coordinate entry form and turns the typed values back into a project
 * coordinate. ConfigureAsync first resolves the project coordinate system from storage. It then
 * picks a display system (WGS84 UTM, a custom SRID, latitude/longitude or the project system) and
 * returns a CoordinateEntryDisplay holding labels and formatted ordinates. Two
 * SpatialReferenceServices instances hold the shared state: one transforms project to display for
 * showing a coordinate, the other transforms display to project for ToProjectGeographic.
 * ConfigureAsync should run before ToProjectGeographic, since it sets both transformers' display
 * side and the unit pair the reverse conversion reads.
 */
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Galsanex.Data;
using Galsanex.Model;
using Galsanex.Properties;
using DorneBex.Core.Units; using Unit = DorneBex.Core.Units.Unit;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.Gis;
using GARRINIX.CoordinateSystems;
using GARRINIX.Devices;
using GARRINIX.Geometry;

namespace Galsanex.ViewModel
{
    public sealed partial class CoordinateEntryContext
    {
        /// <summary>
        /// Projected ordinates show at most three decimals, so 512345.67891 appears as
        /// "512345.679"; degrees keep up to nine.
        /// </summary>
        private const string OrdinateFormat = "0.###";
        private const string DegreesFormat = "0.#########";

        private readonly IAppSettings _settings;
        private readonly IProjectStorage? _storage;
        private readonly IGeoLocator? _geoLocator;
        private readonly ILogger _logger;
        /// <summary>
        /// One transformer per direction: this one maps entered display values to the project
        /// system, and the next maps project coordinates to the display system.
        /// </summary>
        private readonly SpatialReferenceServices _fromDisplayToProjectSrid;
        private readonly SpatialReferenceServices _fromProjectSridToDisplay;
        /// <summary>
        /// Set only when a displayed unit differs from the coordinate system's own unit;
        /// GetTransformedPoint then converts entered values from inputUnits back to
        /// coordinateUnits.
        /// </summary>
        private (Unit? inputUnits, Unit? coordinateUnits) _displayToTransformUnits;

        public CoordinateEntryContext(
            IAppSettings settings,
            IProjectStorage? storage,
            IGeoLocator? geoLocator,
            ISpatialReferenceDirectory spatialReferenceDirectory,
            ILoggerFactory loggerFactory)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _storage = storage;
            _geoLocator = geoLocator;
            _logger = loggerFactory.CreateLogger<CoordinateEntryContext>();
            _fromDisplayToProjectSrid = new SpatialReferenceServices(spatialReferenceDirectory, new MicrosoftLoggerAdapter(loggerFactory.CreateLogger<SpatialReferenceServices>()));
            _fromProjectSridToDisplay = new SpatialReferenceServices(spatialReferenceDirectory, new MicrosoftLoggerAdapter(loggerFactory.CreateLogger<SpatialReferenceServices>()));
            // Both transformers start as WGS84 to WGS84, so they hold valid systems before any
            // configuration.
            _fromDisplayToProjectSrid.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
            _fromDisplayToProjectSrid.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84);
            _fromProjectSridToDisplay.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
            _fromProjectSridToDisplay.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84);
            // Read once here, so later changes to the unit system setting do not change this
            // value.
            ElevationUnit = _settings.UnitSystem.GetLengthUnit();
        }

        public Unit ElevationUnit { get; }

        public bool IsDisplayGeographic => _fromProjectSridToDisplay.ToSystem is GeographicCoordinateSystem;

        /// <summary>
        /// Custom displays use the stored SRID name; otherwise the display target's name is used,
        /// or WGS84's when no target is set.
        /// </summary>
        public string? CoordinateSystemName => _settings?.CoordinateSystemSettings?.DisplayCoordinateSystem switch
        {
            CoordinateSystemType.Wgs84Utm => "WGS84 UTM",
            CoordinateSystemType.Custom => _settings.CoordinateSystemSettings.DisplaySridName,
            _ => _fromProjectSridToDisplay.ToSystem?.Name ?? SpatialReferenceDirectory.Wgs84.Name
        };

        public async Task<CoordinateEntryDisplay> ConfigureAsync(CoordinateSystemSettings? settings, Point3D? coordinate)
        {
            // Cleared so a unit pair from an earlier configuration cannot rescale values entered
            // under the new one.
            _displayToTransformUnits = default;
            CoordinateEntryDisplay display = new()
            {
                ElevationLabel = GetElevationLabel()
            };
            // Sets the project side of both transformers; every branch below sets only the display
            // side, so this has to come first.
            CoordinateSystem projectCoordinateSystem = await ResolveAndApplyProjectStorageCrsAsync().ConfigureAwait(false);
            switch (settings?.DisplayCoordinateSystem)
            {
                case CoordinateSystemType.Wgs84Utm:
                    return ConfigureForUtm(display, coordinate);
                case CoordinateSystemType.Custom:
                    // Custom SRIDs hide zone entry; settings is non-null here because the pattern
                    // matched.
                    return await ConfigureForSridAsync(display with { ShowZoneEntry = false }, settings.DisplaySrid, coordinate).ConfigureAwait(false);
                default:
                    // With a geographic project system and no special display, the display side is
                    // set to the project system itself, so the coordinate is shown in degrees
                    // without a real transform.
                    if (projectCoordinateSystem is GeographicCoordinateSystem)
                    {
                        _fromDisplayToProjectSrid.UpdateSourceSrid(projectCoordinateSystem);
                        _fromProjectSridToDisplay.UpdateTargetSrid(projectCoordinateSystem);
                        return ToDisplayLatitudeLongitude(display, coordinate);
                    }
                    // A null storage gives a null SRID, which leaves plain X/Y labels.
                    return await ConfigureForSridAsync(display, _storage?.ProjectSrid, coordinate).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns null unless both ordinates are present. The zone and hemisphere are used only
        /// for WGS84 UTM; every other display (latitude/longitude, the project system, a custom
        /// SRID) is entered in the system ConfigureAsync set up for it.
        /// </summary>
        public Point3D? ToProjectGeographic(double? ordinate1, double? ordinate2, double? elevationMeters, int? zone, bool hemisphereIsSouth)
        {
            if (!ordinate1.HasValue || !ordinate2.HasValue)
            {
                return null;
            }

            // This reads the stored settings, not the settings argument passed to ConfigureAsync,
            // so the two should agree.
            switch (_settings.CoordinateSystemSettings?.DisplayCoordinateSystem)
            {
                case CoordinateSystemType.Wgs84Utm:
                    return ConvertUtmCoordinateToPoint3D(ordinate1.Value, ordinate2.Value, elevationMeters, zone, hemisphereIsSouth);
                default:
                    return GetTransformedPoint(ordinate1.Value, ordinate2.Value, elevationMeters);
            }
        }

        /// <summary>
        /// Digits and '-' are collected, whitespace is skipped, and one hemisphere letter is
        /// allowed; the same character may repeat, but 'N' and 'n' count as different, so "12Nn"
        /// fails. For example, " 12 N" gives (true, 12, 'N', null), "12NS" fails as an invalid
        /// hemisphere, "61S" fails the range check, and "N" alone fails TryParse and reports the
        /// range error. The letter is returned in the case typed.
        /// </summary>
        public static (bool IsSuccess, int Zone, char HemisphereCharacter, string? Error) ParseUtmZone(string utmZoneString)
        {
            if (string.IsNullOrEmpty(utmZoneString))
            {
                return (false, 0, '\0', StringResources.Validation_UtmZoneEmpty);
            }
            StringBuilder sb = new();
            char hemisphereChar = '\0';
            foreach (char c in utmZoneString)
            {
                if (char.IsNumber(c) || c == '-')
                {
                    sb.Append(c);
                }
                else if (char.IsWhiteSpace(c))
                {
                    continue;
                }
                else if ((c == 'N' || c == 'S' || c == 'n' || c == 's') && (hemisphereChar == '\0' || c == hemisphereChar))
                {
                    hemisphereChar = c;
                }
                else
                {
                    return (false, 0, '\0', StringResources.Validation_UtmHemisphereInvalid);
                }
            }
            if(hemisphereChar == '\0')
            {
                return (false, 0, '\0', StringResources.Validation_UtmHemisphereRequired);
            }
            string numericResult = sb.ToString();

            // UTM zones run from 1 to 60; "-5N" passes the character scan but fails here.
            if (!int.TryParse(numericResult, out int result) || result < 1 || result > 60)
            {
                return (false, 0, '\0', StringResources.Validation_UtmZoneRange);
            }

            return (true, result, hemisphereChar, null);
        }

        /// <summary>
        /// Without a coordinate, only the labels get the app length unit. With a coordinate, the
        /// zone comes from the coordinate itself, and both transformers' display sides are pointed
        /// at that WGS84 UTM zone.
        /// </summary>
        private CoordinateEntryDisplay ConfigureForUtm(CoordinateEntryDisplay display, Point3D? coordinate)
        {
            display = display with
            {
                ShowZoneEntry = true,
                IsGeographic = false,
                Ordinate1Name = StringResources.Easting,
                Ordinate2Name = StringResources.Northing
            };
            if (coordinate == null)
            {
                string suffix = $" ({_settings.UnitSystem.GetLengthUnit().ToShortString()})";
                return display with
                {
                    Ordinate1Name = display.Ordinate1Name + suffix,
                    Ordinate2Name = display.Ordinate2Name + suffix
                };
            }

            (int zone, string zoneString) = SpatialReferenceServices.GetUtmZone(coordinate);
            // A Y of exactly 0 counts as the northern hemisphere.
            ProjectedCoordinateSystem currentSystem = ProjectedCoordinateSystem.WGS84_UTM(zone, coordinate.Y >= 0);
            _fromProjectSridToDisplay.UpdateTargetSrid(currentSystem);
            _fromDisplayToProjectSrid.UpdateSourceSrid(currentSystem);
            var transformed = GeometryMeasurements.TransformCoordinateToAppUnits(coordinate, _fromProjectSridToDisplay, _settings);

            string unitSuffix = $" ({transformed.unit!.ToShortString()})";
            return display with
            {
                Zone = zone,
                ZoneString = zoneString,
                Hemisphere = zoneString[^1] == 'N'
                    ? Hemisphere.North
                    : Hemisphere.South,
                Ordinate1Text = transformed.ordinate1.ToString(OrdinateFormat),
                Ordinate2Text = transformed.ordinate2.ToString(OrdinateFormat),
                Ordinate1Name = display.Ordinate1Name + unitSuffix,
                Ordinate2Name = display.Ordinate2Name + unitSuffix,
            };
        }

        /// <summary>
        /// Points the display side of both transformers at the SRID and labels the form:
        /// latitude/longitude for geographic systems, otherwise axis names with each axis's own
        /// unit. Given a coordinate, it transforms the coordinate to app units and replaces those
        /// labels with the returned unit.
        /// </summary>
        private async Task<CoordinateEntryDisplay> ConfigureForSridAsync(CoordinateEntryDisplay display, int? srid, Point3D? coordinate)
        {
            string? xAxisName = "X";
            string? yAxisName = "Y";
            if (srid.HasValue)
            {
                // The two updates touch different transformers, so they run concurrently.
                await Task.WhenAll(_fromDisplayToProjectSrid.UpdateSourceSrid(srid.Value), _fromProjectSridToDisplay.UpdateTargetSrid(srid.Value)).ConfigureAwait(false);
                CoordinateSystem displayedCoordinateSystem = _fromProjectSridToDisplay.ToSystem;
                if (displayedCoordinateSystem is GeographicCoordinateSystem)
                {
                    display = display with
                    {
                        IsGeographic = true,
                        Ordinate1Name = StringResources.Latitude,
                        Ordinate2Name = StringResources.Longitude
                    };
                }
                else
                {
                    (xAxisName, yAxisName) = ResolveAxisNames(displayedCoordinateSystem, xAxisName, yAxisName);
                    ProjNet.CoordinateSystems.IUnit xAxisUnits = displayedCoordinateSystem.GetUnits(0);
                    ProjNet.CoordinateSystems.IUnit yAxisUnits = displayedCoordinateSystem.GetUnits(1);
                    display = display with
                    {
                        IsGeographic = false,
                        Ordinate1Name = $"{xAxisName} ({ToUnitName(xAxisUnits)})",
                        Ordinate2Name = $"{yAxisName} ({ToUnitName(yAxisUnits)})"
                    };
                }
            }
            else
            {
                // Without an SRID, both transformers keep the project systems set by
                // ResolveAndApplyProjectStorageCrsAsync.
                display = display with
                {
                    Ordinate1Name = xAxisName,
                    Ordinate2Name = yAxisName
                };
            }

            if (coordinate == null)
            {
                return display;
            }

            var transformedCoordinate = GeometryMeasurements.TransformCoordinateToAppUnits(coordinate, _fromProjectSridToDisplay, _settings);
            // Both labels then show one shared unit, replacing the per-axis units set above.
            if (transformedCoordinate.unit != null)
            {
                string unitString = transformedCoordinate.unit.ToShortString();
                display = display with
                {
                    Ordinate1Name = $"{xAxisName} ({unitString})",
                    Ordinate2Name = $"{yAxisName} ({unitString})"
                };
                // Kept so values typed in the displayed unit are converted back before the reverse
                // transform.
                if (transformedCoordinate.unit != transformedCoordinate.coordinateUnit)
                {
                    _displayToTransformUnits = (transformedCoordinate.unit, transformedCoordinate.coordinateUnit);
                }
            }
            if (_fromProjectSridToDisplay.ToSystem is GeographicCoordinateSystem)
            {
                // The transformed ordinates are passed as X/Y, and ToDisplayLatitudeLongitude puts
                // Y first; the original Z is kept.
                return ToDisplayLatitudeLongitude(display, new Point3D(transformedCoordinate.ordinate1, transformedCoordinate.ordinate2, coordinate.Z));
            }
            else if (_fromProjectSridToDisplay.ToSystem is GeocentricCoordinateSystem)
            {
                // Geocentric systems show the transformed height in the elevation field under a Z
                // label.
                display = display with
                {
                    ElevationOverride = transformedCoordinate.height,
                    ElevationLabel = $"Z ({transformedCoordinate.unit?.ToShortString() ?? ElevationUnit.ToShortString()})"
                };
            }
            return display with
            {
                Ordinate1Text = transformedCoordinate.ordinate1.ToString(OrdinateFormat),
                Ordinate2Text = transformedCoordinate.ordinate2.ToString(OrdinateFormat)
            };
        }

        /// <summary>
        /// Axis names containing "east" or "north" (case-insensitive) become Easting/Northing.
        /// East- or North-oriented axes of projected systems whose WKT contains "NAD" are renamed
        /// the same way. Empty names keep the X/Y defaults. Any exception is logged, and the names
        /// resolved before it are returned.
        /// </summary>
        private (string xAxisName, string yAxisName) ResolveAxisNames(CoordinateSystem displayedCoordinateSystem, string xAxisName, string yAxisName)
        {
            try
            {
                var xAxis = displayedCoordinateSystem.GetAxis(0);
                var yAxis = displayedCoordinateSystem.GetAxis(1);
                if (!string.IsNullOrEmpty(xAxis.Name))
                {
                    xAxisName = xAxis.Name.ContainsIgnoreCase("east") || (xAxis.Orientation == AxisOrientationEnum.East && displayedCoordinateSystem.WKT.Contains("NAD") && displayedCoordinateSystem is ProjectedCoordinateSystem)
                        ? StringResources.Easting
                        : xAxis.Name;
                }

                if (!string.IsNullOrEmpty(yAxis.Name))
                {
                    yAxisName = yAxis.Name.ContainsIgnoreCase("north") || (yAxis.Orientation == AxisOrientationEnum.North && displayedCoordinateSystem.WKT.Contains("NAD") && displayedCoordinateSystem is ProjectedCoordinateSystem)
                        ? StringResources.Northing
                        : yAxis.Name;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "No axis information for the project displayed coordinate system. Defaulting to X/Y");
            }

            return (xAxisName, yAxisName);
        }

        /// <summary>
        /// Foot and metre are matched by authority code and given the app's short strings; any
        /// other unit shows its own name.
        /// </summary>
        private static string ToUnitName(ProjNet.CoordinateSystems.IUnit units)
        {
            if (units.AuthorityCode == GeometryMeasurements.Foot.AuthorityCode)
            {
                return Unit.Feet.ToShortString();
            }
            else if (units.AuthorityCode == GeometryMeasurements.Meter.AuthorityCode)
            {
                return Unit.Meter.ToShortString();
            }
            return units.Name;
        }

        /// <summary>
        /// Sets the display-to-project target and the project-to-display source to the project
        /// system, and returns the latter so ConfigureAsync can check whether it is geographic.
        /// </summary>
        private async Task<CoordinateSystem> ResolveAndApplyProjectStorageCrsAsync()
        {
            await _fromDisplayToProjectSrid.UpdateTargetCrsToMatchProject(_storage).ConfigureAwait(false);
            return await _fromProjectSridToDisplay.UpdateSourceCrsToMatchProject(_storage).ConfigureAwait(false);
        }

        private Point3D ConvertUtmCoordinateToPoint3D(double x, double y, double? elevation, int? zone, bool isSouth)
        {
            // A missing zone falls back to the zone of the last received device position; isSouth
            // is inverted because WGS84_UTM takes a north flag.
            _fromDisplayToProjectSrid.UpdateSourceSrid(ProjectedCoordinateSystem.WGS84_UTM(zone ?? SpatialReferenceServices.GetUtmZone(_geoLocator?.LastReceivedPosition).Item1, !isSouth));
            // UTM values are in metres, so imperial entries are converted, e.g. 1000 ft becomes
            // 304.8 m.
            if (_settings.UnitSystem == UnitSystem.Imperial)
            {
                x = UnitConverter.ConvertValue(x, Unit.Feet, Unit.Meter);
                y = UnitConverter.ConvertValue(y, Unit.Feet, Unit.Meter);
            }

            return GetTransformedPoint(x, y, elevation);
        }

        private Point3D GetTransformedPoint(double x, double y, double? elevation)
        {
            Point2D baseTypedPoint;
            // Nothing is converted unless ConfigureForSridAsync recorded a unit pair.
            if (_displayToTransformUnits.inputUnits != null || _displayToTransformUnits.coordinateUnits != null)
            {
                if (_displayToTransformUnits.inputUnits != _displayToTransformUnits.coordinateUnits)
                {
                    x = UnitConverter.ConvertValue(x, _displayToTransformUnits.inputUnits!, _displayToTransformUnits.coordinateUnits!);
                    y = UnitConverter.ConvertValue(y, _displayToTransformUnits.inputUnits!, _displayToTransformUnits.coordinateUnits!);
                }
            }

            // Geographic entries are typed latitude first, as displayed, so they are swapped into
            // x = longitude, y = latitude; (45.5, -122.6) becomes x = -122.6, y = 45.5.
            if (_fromDisplayToProjectSrid.FromSystem is GeographicCoordinateSystem)
            {
                (x, y) = (y, x);
            }
            else if (_fromDisplayToProjectSrid.FromSystem is GeocentricCoordinateSystem)
            {
                // Geocentric systems take all three values; a missing elevation is passed as NaN.
                var transformed = _fromDisplayToProjectSrid.Transform(x, y, elevation ?? double.NaN);
                return new Point3D(transformed.newX, transformed.newY, transformed.newZ);
            }

            baseTypedPoint = !elevation.HasValue
                ? new Point2D(x, y)
                : new Point3D(x, y, elevation.Value);
            // The return value of Transform is not used; the point passed in is what this method
            // returns.
            _fromDisplayToProjectSrid.Transform(baseTypedPoint);
            // A 2D result is widened to 3D with a NaN elevation.
            return baseTypedPoint as Point3D ?? new Point3D(baseTypedPoint.X, baseTypedPoint.Y, elevation ?? double.NaN);
        }

        private string GetElevationLabel()
        {
            // The HAE label is used only when storage reports HAE; a null storage gets the MSL
            // label.
            if (_storage?.ProjectVerticalDatum == VerticalDatum.Hae)
            {
                return StringResources.ManualCoordinate_ElevationHae;
            }
            else
            {
                return StringResources.ManualCoordinate_ElevationMsl;
            }
        }

        /// <summary>
        /// Shows the coordinate as latitude (Y) then longitude (X) in decimal degrees; without a
        /// coordinate only the labels are set.
        /// </summary>
        private static CoordinateEntryDisplay ToDisplayLatitudeLongitude(CoordinateEntryDisplay display, Point3D? coordinate)
        {
            display = display with
            {
                IsGeographic = true,
                Ordinate1Name = StringResources.Latitude,
                Ordinate2Name = StringResources.Longitude
            };
            if (coordinate == null)
            {
                return display;
            }

            return display with
            {
                Ordinate1Text = coordinate.Y.ToString(DegreesFormat),
                Ordinate2Text = coordinate.X.ToString(DegreesFormat)
            };
        }
    }
}
