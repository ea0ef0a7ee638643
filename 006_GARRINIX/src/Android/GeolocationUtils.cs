using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Locations;
using Android.OS;
using GARRINIX.Android.Utils;
using GARRINIX.Positioning;
using GARRINIX.Units;
using Xamarin.Essentials;
using Location = Android.Locations.Location;
using Math = System.Math;

namespace GARRINIX.Android
  {
  /// <summary>
  /// Provides utility functions related to geolocation.
  /// </summary>
  public static partial class GeolocationUtils
    {
    #region Methods

    /// <summary>
    /// Check if the app has the specified permission to use the geolocation service and asks the user for permission if the user hasn't been asked
    /// before or if the user previously only granted the less permissive <see cref="GeoLocatorPermission.InUse"/> permission for geolocation.
    /// </summary>
    /// <param name="requiredPermission">Required permission to access the geolocation service. The default value is robust enough
    /// for most applications.</param>
    /// <param name="cancellationToken">Cancellation token to abort the operation.</param>
    /// <returns>Returns the permission currently granted to the app. Since the app may have been granted a less permissive permission level
    /// than was required, by checking the return value is possible to take appropriate action when the actual granted permission
    /// does not satisfy the required permission. If the user denies the permission request <see cref="GeoLocatorPermission.Denied"/>
    /// is returned. No exception is generated in these cases.</returns>
    /// <exception cref="ArgumentException">The required permission <paramref name="requiredPermission"/> cannot be denied.</exception>
    /// <exception cref="OperationCanceledException">The operation was aborted by user.</exception>
    public static async Task<GeoLocatorPermission> CheckAndRequestLocationPermission(GeoLocatorPermission? requiredPermission = GeoLocatorPermission.InUse,
      CancellationToken? cancellationToken = default)
      {
      var innerRequiredPermission = requiredPermission ?? GeoLocatorPermission.InUse;
      if (innerRequiredPermission == GeoLocatorPermission.Denied)
        {
        throw new ArgumentException("The required permission cannot be denied");
        }

      var innerCancellationToken = cancellationToken ?? CancellationToken.None;
      var actualPermission = await GetLocationPermissionStatus().ConfigureAwait(false);
      if (actualPermission == GeoLocatorPermission.Denied && Xamarin.Essentials.DeviceInfo.Platform == DevicePlatform.iOS)
        {
        return GeoLocatorPermission.Denied;
        }

      if (IsPermissionSatisfied(innerRequiredPermission, actualPermission))
        {
        // A satisfied permission is never null or Denied, so this returns the granted level. That
        // level may be Always even when only InUse was required.
        return actualPermission ?? innerRequiredPermission;
        }

      // Cancellation is checked only between steps; a permission dialog already shown is not
      // interrupted.
      innerCancellationToken.ThrowIfCancellationRequested();
      if (actualPermission == GeoLocatorPermission.Denied && Xamarin.Essentials.DeviceInfo.Platform == DevicePlatform.iOS)
        {
        return GeoLocatorPermission.Denied;
        }

      // When a rationale should be shown, no request is made here. The status is just re-read, so
      // the caller can explain the need before asking again.
      if (!ShouldShowLocationPermissionRationale(innerRequiredPermission))
        {
        await RequestLocationPermission(innerRequiredPermission).ConfigureAwait(false);
        }

      innerCancellationToken.ThrowIfCancellationRequested();
      actualPermission = await GetLocationPermissionStatus().ConfigureAwait(false);
      if (IsPermissionSatisfied(innerRequiredPermission, actualPermission))
        {
        return actualPermission ?? innerRequiredPermission;
        }

      return GeoLocatorPermission.Denied;
      }

    /// <summary>
    /// Converts an Android native Location into a <see cref="GnssPosition"/>.
    /// </summary>
    /// <param name="location">Android's Location object to convert.</param>
    /// <param name="providerName">Name of the position provider that produced the location.</param>
    /// <returns>Returns the converted object.</returns>
    public static GnssPosition ToPosition(this Location location, string providerName)
      {
      static double? GetVerticalAccuracy(Location locationObj)
        {
        // Vertical accuracy exists only from Android 8.0 (API 26); on older devices it is reported
        // as unknown (null) rather than read.
        if ((int)Build.VERSION.SdkInt < (int)BuildVersionCodes.O)
          {
          return null;
          }

        return locationObj.HasVerticalAccuracy ? locationObj.VerticalAccuracyMeters : null;
        }

      static PositionSourceType GetPositionSourceType(Location locationObj)
        {
        // Android 12 (API 31) and later report a mocked fix through Mock; earlier versions use
        // IsFromMockProvider, so each API level reads only the property it supports.
        var mockIntegratedSystem = ((int)Build.VERSION.SdkInt >= 31 && locationObj.Mock) || ((int)Build.VERSION.SdkInt < 31 && locationObj.IsFromMockProvider);
        return mockIntegratedSystem ? PositionSourceType.MockLocation : PositionSourceType.IntegratedSystem;
        }

      var timestamp = GetTimestamp(location);
      return new GnssPosition(timestamp.UtcDateTime, location.Latitude, location.Longitude, location.HasAltitude ? location.Altitude : double.NaN)
        {
          Speed = location.HasSpeed ? new Speed(location.Speed) : null, TrueHeading = location.HasBearing ? location.Bearing : null,
          Accuracy = new GnssPositionAccuracy() { EstimatedHorizontalError = location.HasAccuracy ? location.Accuracy : null, EstimatedVerticalError = GetVerticalAccuracy(location) }, PositionProviderName = providerName,
          PositionSourceType = GetPositionSourceType(location),
        };
      }

    #endregion

    #region Implementation

    static GeolocationUtils()
      {
      Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      TwoMinutes = 1000 * 60 * 2;
      }

    internal static bool IsBetterLocation(Location location, Location bestLocation)
      {
      if (bestLocation == null)
        {
        // A new location is always better than no location
        return true;
        }

      // Check whether the new location fix is newer or older
      var timeDelta = location.Time - bestLocation.Time;
      // Location.Time is in milliseconds, so TwoMinutes is 1000 * 60 * 2 = 120000. The newer and
      // older checks come before any accuracy test, so age alone decides them.
      var isSignificantlyNewer = timeDelta > TwoMinutes;
      var isSignificantlyOlder = timeDelta < -TwoMinutes;
      var isNewer = timeDelta > 0;

      // If it's been more than two minutes since the current location, use the new location, because the user has likely moved
      if (isSignificantlyNewer)
        {
        return true;
        // If the new location is more than two minutes older, it must be worse
        }

      if (isSignificantlyOlder)
        {
        return false;
        }

      // Check whether the new location fix is more or less accurate
      var accuracyDelta = (int)(location.Accuracy - bestLocation.Accuracy);
      var isLessAccurate = accuracyDelta > 0;
      var isMoreAccurate = accuracyDelta < 0;
      // Accuracy is an estimated error radius in metres, so a positive delta means a worse fix.
      // Beyond 200 m worse, the fix is accepted only when it is at least two minutes newer.
      var isSignificantlyLessAccurate = accuracyDelta > 200;

      // Check if the old and new location are from the same provider
      var isFromSameProvider = IsSameProvider(location.Provider, bestLocation.Provider);

      // Determine location quality using a combination of timeliness and accuracy
      if (isMoreAccurate)
        {
        return true;
        }

      // A newer fix with equal or better accuracy replaces the current one. Equal includes any
      // sub-metre difference lost to truncation.
      if (isNewer && !isLessAccurate)
        {
        return true;
        }

      // A newer fix that is somewhat less accurate (up to 200 m worse) is accepted only from the
      // same provider.
      if (isNewer && !isSignificantlyLessAccurate && isFromSameProvider)
        {
        return true;
        }

      return false;
      }

    /// <summary>
    /// Two null providers count as the same; one null and one non-null do not.
    /// </summary>
    internal static bool IsSameProvider(string provider1, string provider2)
      {
      if (provider1 == null)
        {
        return provider2 == null;
        }

      return provider1.Equals(provider2);
      }

    private static readonly DateTime Epoch;
    private static readonly int TwoMinutes;

    internal static async Task<GeoLocatorPermission?> GetLocationPermissionStatus()
      {
      PermissionStatus? status = null;
      try
        {
        // Always is checked first so a full grant is reported as Always instead of InUse. A
        // PermissionException from either check is swallowed, and the next check or the null
        // result follows.
        status = await MainThread.InvokeOnMainThreadAsync(Permissions.CheckStatusAsync<Permissions.LocationAlways>).ConfigureAwait(false);
        if (status == PermissionStatus.Granted)
          {
          return GeoLocatorPermission.Always;
          }
        }
      catch (PermissionException)
        {
        }

      try
        {
        status = await MainThread.InvokeOnMainThreadAsync(Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>).ConfigureAwait(false);
        }
      catch (PermissionException)
        {
        }

      // Any status other than Denied or Granted maps to null, as does the case where both checks
      // threw. Callers treat null as not satisfied.
      return status switch
        {
          PermissionStatus.Denied => GeoLocatorPermission.Denied, PermissionStatus.Granted => GeoLocatorPermission.InUse, _ => null
        };
      }

    internal static bool IsPermissionSatisfied(GeoLocatorPermission requiredPermission, GeoLocatorPermission? actual)
      {
      // Null and Denied never satisfy a requirement, so the switch below only compares granted
      // levels.
      if (actual is null or GeoLocatorPermission.Denied)
        {
        return false;
        }

      return requiredPermission switch
        {
          GeoLocatorPermission.InUse => actual is GeoLocatorPermission.InUse or GeoLocatorPermission.Always,
          GeoLocatorPermission.Always => actual is GeoLocatorPermission.Always,
          _ => false
        };
      }

    internal static async Task<GeoLocatorPermission> RequestLocationPermission(GeoLocatorPermission permission)
      {
      switch (permission)
        {
        case GeoLocatorPermission.Denied:
          {
          throw new ArgumentException("The required permission cannot be denied");
          }

        case GeoLocatorPermission.Always:
          {
          var status = await MainThread.InvokeOnMainThreadAsync(Permissions.RequestAsync<Permissions.LocationAlways>).ConfigureAwait(false);
          // Any result other than Granted, including Unknown or Restricted, is reported as Denied.
          return status is PermissionStatus.Granted ? GeoLocatorPermission.Always : GeoLocatorPermission.Denied;
          }

        case GeoLocatorPermission.InUse:
          {
          var status = await MainThread.InvokeOnMainThreadAsync(Permissions.RequestAsync<Permissions.LocationWhenInUse>).ConfigureAwait(false);
          return status is PermissionStatus.Granted ? GeoLocatorPermission.InUse : GeoLocatorPermission.Denied;
          }

        default:
          throw new ArgumentOutOfRangeException(nameof(permission), permission, null);
        }
      }

    internal static bool ShouldShowLocationPermissionRationale(GeoLocatorPermission r)
      {
      // Denied is not a level that can be requested, so asking for its rationale is rejected like
      // in the other entry points.
      return r switch
        {
          GeoLocatorPermission.Denied => throw new ArgumentException("The required permission cannot be denied"),
          GeoLocatorPermission.InUse => Permissions.ShouldShowRationale<Permissions.LocationWhenInUse>(),
          GeoLocatorPermission.Always => Permissions.ShouldShowRationale<Permissions.LocationAlways>(),
          _ => throw new ArgumentOutOfRangeException(nameof(r), r, null)
        };
      }

    #endregion
    }
  }
