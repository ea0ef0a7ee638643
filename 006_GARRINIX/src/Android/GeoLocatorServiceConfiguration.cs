/*
 * Describes which location source the service should use, and for Bluetooth which device, as a
 * parcelable object that travels inside an intent. WriteToParcel writes the source as an int and
 * then the device. The nested creator reads them back in that same order, and the exported CREATOR
 * method hands the creator to Android. Equality and hashing use the source and the device address,
 * ignoring case.
 */
using System;
using Android.Bluetooth;
using Android.OS;
using Android.Runtime;
using Java.Interop;

namespace GARRINIX.Android
{
    public class GeoLocatorServiceConfiguration : Java.Lang.Object, IParcelable, IEquatable<GeoLocatorServiceConfiguration>
    {
        private static readonly GeoLocatorServiceConfigurationCreator Creator = new GeoLocatorServiceConfigurationCreator();

        private GeoLocatorServiceConfiguration(GeoLocatorServiceSource serviceType, BluetoothDevice bluetoothDevice)
        {
            ServiceType = serviceType;
            BluetoothDevice = bluetoothDevice;
        }

        /// <summary>
        /// Each access builds a new instance; comparisons rely on value equality, not identity.
        /// </summary>
        public static GeoLocatorServiceConfiguration Fused => new GeoLocatorServiceConfiguration(GeoLocatorServiceSource.Fused, null);
        public static GeoLocatorServiceConfiguration LocationServices => new GeoLocatorServiceConfiguration(GeoLocatorServiceSource.LocationServices, null);
        public static GeoLocatorServiceConfiguration Nmea => new GeoLocatorServiceConfiguration(GeoLocatorServiceSource.Nmea, null);

        public static GeoLocatorServiceConfiguration ForBluetooth(BluetoothDevice device) =>
            new GeoLocatorServiceConfiguration(GeoLocatorServiceSource.Bluetooth, device);

        public BluetoothDevice BluetoothDevice { get; set; }

        public GeoLocatorServiceSource ServiceType { get; }



        private class GeoLocatorServiceConfigurationCreator : Java.Lang.Object, IParcelableCreator
        {
            public Java.Lang.Object CreateFromParcel(Parcel source)
            {
                // Reads must follow the write order in WriteToParcel. Any int converts to the
                // enum, whether or not it names a defined value.
                int sourceType = source.ReadInt();
                var device = source.ReadParcelable(null) as BluetoothDevice;
                return new GeoLocatorServiceConfiguration((GeoLocatorServiceSource) Enum.ToObject(typeof(GeoLocatorServiceSource), sourceType), device);
            }

            public Java.Lang.Object[] NewArray(int size) => new Java.Lang.Object[size];
        }

        public static bool operator ==(GeoLocatorServiceConfiguration left, GeoLocatorServiceConfiguration right) => Equals(left, right);

        public static bool operator !=(GeoLocatorServiceConfiguration left, GeoLocatorServiceConfiguration right) => !Equals(left, right);

        /// <inheritdoc />
        public bool Equals(GeoLocatorServiceConfiguration other)
        {
			if (other is null)
                return false;
		    if (ReferenceEquals(this, other))
		        return true;
			// Null addresses match each other, so non-Bluetooth configurations of one type are
			// equal, and addresses differing only in case also match.
			return string.Equals(BluetoothDevice?.Address, other.BluetoothDevice?.Address, StringComparison.OrdinalIgnoreCase) && ServiceType == other.ServiceType;
        }

        public override bool Equals(object obj)
        {
			if (obj is null) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Requires an exact type match, so an instance of a subclass never equals a base
			// instance.
			if (obj.GetType() != GetType()) return false;
			return Equals((GeoLocatorServiceConfiguration) obj);
        }

        public override int GetHashCode()
        {
	        var hc = new System.HashCode();
	        hc.Add(GetType());
	        // Hashes the address with the same case-insensitive comparer as Equals, so equal
	        // objects hash alike.
	        hc.Add(BluetoothDevice?.Address, StringComparer.OrdinalIgnoreCase);
	        hc.Add(ServiceType);
	        return hc.ToHashCode();
        }

        public int DescribeContents() => 0;

        public void WriteToParcel(Parcel dest, [GeneratedEnum] ParcelableWriteFlags flags)
        {
            dest.WriteInt((int)ServiceType);
            dest.WriteParcelable(BluetoothDevice, 0);
        }

        /// <summary>
        /// Android looks up the static CREATOR field to rebuild instances from a parcel.
        /// </summary>
        [ExportField("CREATOR")]
        public static IParcelableCreator Create()
        {
            return Creator;
        }
    }
}
