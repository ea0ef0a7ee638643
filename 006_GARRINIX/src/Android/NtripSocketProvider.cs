/*
 * Resolves a caster host through DNS and returns the first address's bytes, or null when none
 * resolve.
 */
using System.Linq;
using System.Net;
using GARRINIX.Ntrip;

namespace GARRINIX.Android
{
	public class NtripSocketProvider : SocketProvider
	{
		public override byte[] GetHostAddress(string casterAddress)
		{
			var address = Dns.GetHostAddresses(casterAddress).FirstOrDefault();
			var addressBytes = address?.GetAddressBytes();
			return addressBytes;
		}
	}
}
