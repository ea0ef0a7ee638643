using System;
using System.Text.RegularExpressions;

namespace GARRINIX.Devices;

/// <summary>
/// One receiver type registered with the receiver host, in detection order, with the device name
/// hint that makes it be probed first (null when it was registered without one).
/// </summary>
public sealed class GnssReceiverRegistration
{
	public GnssReceiverRegistration(Type receiverType, Regex? deviceNameHint)
	{
		ReceiverType = receiverType ?? throw new ArgumentNullException(nameof(receiverType));
		DeviceNameHint = deviceNameHint;
	}

	public Type ReceiverType { get; }

	public Regex? DeviceNameHint { get; }
}
