/*
 * Obtains and parses an NTRIP caster's source table. Fetch returns a table cached for the same
 * host and port when one exists. Otherwise it sends a request over a socket, falls back to an HTTP
 * GET when the socket yields no text, reads on until the end marker appears, and then passes the
 * text to FromString and caches the result. FromString sorts lines by their STR, CAS or NET prefix
 * into three descriptor arrays, logging and skipping lines that fail to parse. The cache is a
 * static dictionary shared by every call in the process.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using LorroMex.IO;
using LorroMex.Logging;

namespace GARRINIX.Ntrip
{
    public class NtripSourceTable
    {
        /// <summary>
        /// Size of the single buffer that every socket read in a fetch reuses.
        /// </summary>
        private const int RecieveBufferSize = 16384;
        private const string SourceTableReplyHeader = "SOURCETABLE";
        /// <summary>
        /// Keyed by GetKey's host:port string. Each fetch that skips the cache replaces the entry,
        /// and entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, NtripSourceTable> SourceTableCache = new Dictionary<string, NtripSourceTable>();

        public NtripStreamDescriptor[] Streams { get; set; }

        public NtripCasterDescriptor[] Casters { get; set; }

        public NtripNetworkDescriptor[] Networks { get; set; }

        public static NtripSourceTable FromString(string data, ILogger logger)
        {
            logger.InfoFormatted("Received NTRIP source table:\n{0}", data);

            var streams = new List<NtripStreamDescriptor>();
            var casters = new List<NtripCasterDescriptor>();
            var networks = new List<NtripNetworkDescriptor>();

            int cursor = 1;
            var lines = data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (!lines[0].StartsWith(SourceTableReplyHeader))
            {
                logger.Info("The Source Table was missing the header");
                cursor = 0;
            }

            // Skips any remaining header lines until the first STR, CAS or NET record.
            while (cursor < lines.Length && (!lines[cursor].StartsWith("STR") &&
                   !lines[cursor].StartsWith("CAS") &&
                   !lines[cursor].StartsWith("NET")))
            {
                cursor++;
            }

        while (cursor < lines.Length)
            {
                // Only IndexOutOfRangeException and ArgumentException are caught for each line, so
                // one malformed record does not lose the rest; any other exception leaves
                // FromString.
                try
                {
                    // A line shorter than three characters makes Substring throw
                    // ArgumentOutOfRangeException, which is an ArgumentException, so it is logged
                    // and skipped. Other prefixes, such as the end marker, match no case and are
                    // ignored.
                    switch (lines[cursor].Substring(0, 3))
                    {
                        case "STR":
                            streams.Add(NtripStreamDescriptor.FromString(lines[cursor]));
                            break;
                        case "CAS":
                            casters.Add(NtripCasterDescriptor.FromString(lines[cursor]));
                            break;
                        case "NET":
                            networks.Add(NtripNetworkDescriptor.FromString(lines[cursor]));
                            break;
                    }
                }
                catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException)
                {
                    logger.WarnFormatted("Failed to parse line {0} with data {1}\n{2}", cursor, lines[cursor], ex);
                }

                cursor++;
            }

            return new NtripSourceTable { Casters = casters.ToArray(), Networks = networks.ToArray(), Streams = streams.ToArray()};
        }

        /// <summary>
        /// skipCache forces a network fetch, and its result still replaces the cache entry.
        /// </summary>
        public static async Task<NtripSourceTable> Fetch(byte[] hostAddress, int port, ISocketProvider socketProvider, ILogger logger, bool skipCache = false)
        {
            var key = GetKey(hostAddress, port);
            logger.InfoFormatted("Fetching source table from {0}", key);
            if (!skipCache && SourceTableCache.ContainsKey(key))
            {
                return SourceTableCache[key];
            }

            var requestData = NtripUtil.CreateRequest(null, key);

            string responseStr = null;

            byte[] responseBuffer = null;
            var socket = socketProvider.CreateStream();
            Exception socketException = null;
            try
            {
                await socket.ConnectAsync(hostAddress, port);
                await socket.SendAsync(requestData);

                responseBuffer = new byte[RecieveBufferSize];
                // The first reply may take up to 10 s; later reads in the loop below wait 1 s.
                socket.ReceiveTimeout = 10000;
                // A single read of up to 16384 bytes; any longer table is read in the loop further
                // down.
                var byteCount = await socket.ReceiveAsync(responseBuffer);
                responseStr = Encoding.UTF8.GetString(responseBuffer, 0, byteCount);
            }
            catch (Exception ex)
            {
                // Any socket failure is held rather than thrown so the HTTP fallback can run; the
                // socket is shut down if it had connected.
                socketException = ex;
                if (socket.Connected)
                {
                    socket.Shutdown();
                }
            }

            // old style caster table request via GET if sockets connection don't work
            if (string.IsNullOrWhiteSpace(responseStr))
            {
                // Builds the URL from the same four-byte address and port. If the GET also fails,
                // the earlier socket exception is rethrown in preference to the HTTP one.
                var addr = new IPAddress(hostAddress);
                var httpClient = new HttpClient();
                var url = $"http://{addr}:{port}";

                try
                {
                    var httpResponse = await httpClient.GetAsync(url);
                    httpResponse.EnsureSuccessStatusCode();
                    responseStr = await httpResponse.Content.ReadAsStringAsync();
                }
                catch
                {
                    if (socketException != null)
                    {
                        throw socketException;
                    }
                    throw;
                }
            }

            var builder = new StringBuilder();
            builder.Append(responseStr);

            // Only a reply containing SOURCETABLE is read further. responseBuffer is non-null only
            // when connect and send succeeded, so after a failed socket nothing more is read.
            if (responseStr.Contains(SourceTableReplyHeader))
            {
                // responseStr holds just the latest chunk, so the end marker is searched for in
                // that chunk while builder collects every chunk. A zero-byte read ends the loop
                // with whatever has arrived.
                while (!responseStr.Contains("ENDSOURCETABLE") && responseBuffer != null)
                {
                    logger.Debug($"Still awaiting the end of the source table. Current received: {builder.Length}");
                    socket.ReceiveTimeout = 1000;
                    var byteCount = await socket.ReceiveAsync(responseBuffer);
                    if (byteCount == 0)
                    {
                        logger.WarnFormatted("Failed to find end source table in response {0}", responseStr);
                        break;
                    }
                    responseStr = Encoding.UTF8.GetString(responseBuffer, 0, byteCount);
                    builder.Append(responseStr);
                }
            }

            // Parses the whole accumulated text and stores it under the key, overwriting any older
            // entry.
            var table = NtripSourceTable.FromString(builder.ToString(), logger);
            if (SourceTableCache.ContainsKey(key))
            {
                SourceTableCache[key] = table;
            }
            else
            {
                SourceTableCache.Add(key, table);
            }
            return table;
        }

        /// <summary>
        /// Uses only the first four bytes, written as dotted decimals followed by a colon and the
        /// port. The string serves as both the cache key and the host argument given to the
        /// NtripUtil request builders.
        /// </summary>
        public static string GetKey(byte[] hostAddress, int port)
        {
            return $"{hostAddress[0]}.{hostAddress[1]}.{hostAddress[2]}.{hostAddress[3]}:{port}";
        }
    }
}
