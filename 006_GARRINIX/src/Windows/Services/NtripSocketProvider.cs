/*
 * Creates NTRIP stream sockets and resolves caster host names to the bytes of the first address
 * DNS returns. Each successful lookup is cached per instance.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LorroMex.IO;

namespace GARRINIX.Windows.Services
{
    public class NtripSocketProvider : ISocketProvider
    {
        public IStreamSocket CreateStream()
        {
            return new GARRINIX.Ntrip.SocketProvider.StreamSocketWrapper();
        }


        /// <summary>
        /// Keyed by the exact host string, so any other spelling resolves again. A lookup that
        /// finds no address is not cached.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, byte[]> _hostNameCache = new System.Collections.Generic.Dictionary<string, byte[]>();
        public byte[] GetHostAddress(string casterAddress)
        {
            if (_hostNameCache.ContainsKey(casterAddress))
            {
                return _hostNameCache[casterAddress];
            }

            IPAddress? address = Dns.GetHostAddresses(casterAddress).FirstOrDefault();
            if (address == null)
            {
                return null;
            }

            byte[] addressBytes = address.GetAddressBytes();
            if (!_hostNameCache.ContainsKey(casterAddress))
            {
                _hostNameCache.Add(casterAddress, addressBytes);
            }

            return addressBytes;
        }
    }
}
