using System;
using System.Buffers;
using System.Globalization;
using System.Text;
using GARRINIX.Nmea;

namespace GARRINIX.Ntrip
{
    /// <summary>
    ///  Defines fields and methods useful for establishing connections
    ///  with NTRIP servers.
    /// </summary>
    public static class NtripUtil
    {
        /// <summary>
        ///  Provides an ISO-8859-1 encoder for computing the Basic
        ///  authentication token.
        /// </summary>
        private static readonly Encoding AuthTokenEncoding = Encoding.GetEncoding("iso-8859-1");

        /// <summary>
        ///  Provides a UTF-8 encoder for HTTP requests.
        /// </summary>
        private static readonly Encoding RequestEncoding = Encoding.UTF8;

        /// <summary>
        ///  Represents the format string for an HTTP request without
        ///  credentials for an incoming RTCM stream from an NTRIP
        ///  server.
        /// </summary>
        private const string RequestString =
            "GET /{0} HTTP/1.1\r\nHost: {1}\r\nUser-Agent: Ntrip SurveyRover\r\nAccept: */*\r\nConnection: close\r\n\r\n";

        /// <summary>
        ///  Represents the format string for an HTTP request with
        ///  Basic credentials for an incoming RTCM stream from an
        ///  NTRIP server.
        /// </summary>
        private const string RequestAuthString =
            "GET /{0} HTTP/1.1\r\nHost: {1}\r\nUser-Agent: Ntrip SurveyRover\r\nAccept: */*\r\nConnection: close\r\nAuthorization: Basic {2}\r\n\r\n";

        /// <summary>
        ///  Represents the format string for an HTTP request without
        ///  credentials for an incoming RTCM stream from an NTRIP
        ///  server that requires the client to send a GGA string
        ///  immediately following the request.
        /// </summary>
        private const string RequestGgaString =
            "GET /{0} HTTP/1.1\r\nHost: {1}\r\nUser-Agent: Ntrip SurveyRover\r\nConnection: close\r\nAccept: rtk/rtcm, dgps/rtcm\r\n\r\n{2}\r\n";

        /// <summary>
        ///  Represents the format string for an HTTP request with
        ///  Basic credentials for an incoming RTCM stream from an
        ///  NTRIP server that requires the client to send a GGA
        ///  string immediately following the request.
        /// </summary>
        private const string RequestGgaAuthString =
            "GET /{0} HTTP/1.1\r\nHost: {1}\r\nUser-Agent: Ntrip SurveyRover\r\nConnection: close\r\nAccept: rtk/rtcm, dgps/rtcm\r\nAuthorization: Basic {2}\r\n\r\n{3}\r\n";

        /// <summary>
        ///  Creates an HTTP request message for an NTRIP stream
        ///  request.
        /// </summary>
        /// <param name="mountpoint">The target NTRIP resource.</param>
        /// <param name="hostUrlAndPort">
        ///  Host server URL and port in the format
        ///  "{<see cref="string"/> hostUrl}:{<see cref="int"/> port}".
        /// </param>
        /// <returns>
        ///  A <see cref="byte"/>[] containing a fully-formed HTTP
        ///  request for an NTRIP stream.
        /// </returns>
        public static byte[] CreateRequest(
            string mountpoint,
            string hostUrlAndPort)
        {
            // Make sure mountpoint is not null.
            if (mountpoint is null)
            {
                // A null mountpoint becomes an empty one, so the request line reads "GET /
                // HTTP/1.1", which asks the caster for its source table instead of a stream.
                mountpoint = string.Empty;
            }

            // Invariant culture keeps the format independent of the device locale. The arguments
            // go in unescaped, so a mountpoint or host holding CR or LF would split the header
            // block.
            string requestString = string.Format(
                CultureInfo.InvariantCulture,
                RequestString,
                mountpoint,
                hostUrlAndPort);

            // The template is pure ASCII, so UTF-8 changes only non-ASCII characters in the
            // mountpoint or host, which become multi-byte sequences.
            return RequestEncoding.GetBytes(requestString);
        }

        /// <summary>
        ///  Creates an HTTP request message for an NTRIP stream
        ///  request with HTTP Authentication (Basic).
        /// </summary>
        /// <param name="mountpoint">The target NTRIP resource.</param>
        /// <param name="username">The user's login username.</param>
        /// <param name="password">The user's login password.</param>
        /// <param name="hostUrlAndPort">
        ///  Host server URL and port in the format
        ///  "{<see cref="string"/> hostUrl}:{<see cref="int"/> port}".
        /// </param>
        /// <returns>
        ///  A <see cref="byte"/>[] containing a fully-formed HTTP
        ///  request for an NTRIP stream with HTTP Authentication
        ///  (Basic).
        /// </returns>
        public static byte[] CreateRequestAuth(
            string mountpoint,
            string username,
            string password,
            string hostUrlAndPort)
        {
            // Make sure mountpoint is not null.
            if (mountpoint is null)
            {
                mountpoint = string.Empty;
            }

            // The token is built before formatting so the Authorization header always carries
            // "user:password" in Base64.
            string base64Hash = CreateBasicAuthToken(username, password);

            // Build HTTP message.
            string requestString = string.Format(
                CultureInfo.InvariantCulture,
                RequestAuthString,
                mountpoint,
                hostUrlAndPort,
                base64Hash);

            // The request asks for "Connection: close", so the caster is expected to end the
            // socket when the stream stops.
            return RequestEncoding.GetBytes(requestString);
        }

        /// <summary>
        ///  Creates an HTTP request message for an NTRIP stream
        ///  request that requires a GGA string as part of the
        ///  request.
        /// </summary>
        /// <param name="mountpoint">The target NTRIP resource.</param>
        /// <param name="gga">A <see cref="RawNmeaString"/> GGA message.</param>
        /// <param name="hostUrlAndPort">
        ///  Host server URL and port in the format
        ///  "{<see cref="string"/> hostUrl}:{<see cref="int"/> port}".
        /// </param>
        /// <returns>
        ///  A <see cref="byte"/>[] containing a fully-formed HTTP
        ///  request for an NTRIP stream that includes a GGA string.
        /// </returns>
        public static byte[] CreateRequestGga(
            string mountpoint,
            RawNmeaString gga,
            string hostUrlAndPort)
        {
            // Make sure mountpoint is not null.
            if (mountpoint is null)
            {
                // The GGA sentence follows the blank line that ends the headers and is terminated
                // by CRLF, so the caster reads it as body data right after the request.
                mountpoint = string.Empty;
            }

            // Build HTTP message.
            string requestString = string.Format(
                CultureInfo.InvariantCulture,
                RequestGgaString,
                mountpoint,
                hostUrlAndPort,
                gga.ToString());

            // gga.ToString() runs on the argument as given, so a null gga throws here rather than
            // sending an empty line.
            return RequestEncoding.GetBytes(requestString);
        }

        /// <summary>
        ///  Creates an HTTP request message for an NTRIP stream
        ///  request that requires a GGA string as part of the
        ///  request and must authenticate with HTTP Authentication
        ///  (Basic).
        /// </summary>
        /// <param name="mountpoint">The target NTRIP resource.</param>
        /// <param name="username">The user's login username.</param>
        /// <param name="password">The user's login password.</param>
        /// <param name="gga">A <see cref="RawNmeaString"/> GGA message.</param>
        /// <param name="hostUrlAndPort">
        ///  Host server URL and port in the format
        ///  "{<see cref="string"/> hostUrl}:{<see cref="int"/> port}".
        /// </param>
        /// <returns>
        ///  A <see cref="byte"/>[] containing a fully-formed HTTP
        ///  request for an NTRIP stream with HTTP Authentication
        ///  (Basic) that includes a GGA string.
        /// </returns>
        public static byte[] CreateRequestGgaAuth(
            string mountpoint,
            string username,
            string password,
            RawNmeaString gga,
            string hostUrlAndPort)
        {
            // Make sure mountpoint is not null.
            if (mountpoint is null)
            {
                // Same rule as the other builders: an empty mountpoint requests the source table.
                mountpoint = string.Empty;
            }

            // The token is built before formatting, so the four placeholders fill in order:
            // mountpoint, host, token, then the GGA sentence.
            string base64Hash = CreateBasicAuthToken(username, password);

            // Build HTTP message.
            string requestString = string.Format(
                CultureInfo.InvariantCulture,
                RequestGgaAuthString,
                mountpoint,
                hostUrlAndPort,
                base64Hash,
                gga.ToString());

            // The GGA line follows the Authorization header and blank line, as in the
            // unauthenticated GGA form.
            return RequestEncoding.GetBytes(requestString);
        }

        /// <summary>
        /// Builds the Basic credential token: ISO-8859-1 bytes of "username:password",
        /// Base64-encoded. For example, "a:b" encodes to the three bytes 61 3A 62, giving "YTpi".
        /// </summary>
        private static string CreateBasicAuthToken(string username, string password)
        {
            // A null username or password concatenates as empty text, so "user" with a null
            // password gives "user:". A colon inside the username cannot be told apart from the
            // separator.
            string combined = username + ':' + password;

            // Get the number of bytes the encoder needs.
            int authByteCount = AuthTokenEncoding.GetByteCount(combined);

            // The pooled buffer is returned when the using block ends, so the Base64 string has to
            // be built inside it.
            using (IMemoryOwner<byte> buffer = MemoryPool<byte>.Shared.Rent(authByteCount))
            {
                // Characters outside ISO-8859-1 are replaced by the encoder's fallback character,
                // so such credentials do not reach the server unchanged.
                AuthTokenEncoding.GetBytes(combined.AsSpan(), buffer.Memory.Span);

                // The rented buffer may be larger than needed, so only the
                // encoded bytes are converted.
                Span<byte> bufferSpan = buffer.Memory.Span;
                // Rent may hand back more than authByteCount bytes, and the extra bytes hold
                // leftover pool data, so only the encoded prefix is converted.
                return Convert.ToBase64String(bufferSpan.Slice(0, authByteCount));
            }
        }

        /// <summary>
        /// Parses a 0/1 flag from a source-table field. Non-numeric text makes int.Parse throw
        /// FormatException, and other numbers throw ArgumentException.
        /// </summary>
        public static bool GetNmeaSupportFromString(string str)
        {
#pragma warning disable IDE0066 // This analyzer suggestion doesn't work well for constant expressions
            // int.Parse uses the current culture and accepts surrounding whitespace, so " 1" is
            // read as true.
            switch (int.Parse(str))
#pragma warning restore IDE0066
            {
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    throw new ArgumentException("Invalid NMEA support value.");
            }
        }

        /// <summary>
        /// Maps the N/B/D authentication letter from the source table, case-insensitively. Anything
        /// else, including an empty field, throws.
        /// </summary>
        public static NTripAuthenticationType GetAuthenticationTypeFromString(string str)
        {
            // ToUpper uses the current culture, so locales with special casing rules can change
            // how a lowercase letter maps.
            switch (str.ToUpper())
            {
                case "N":
                    return NTripAuthenticationType.None;
                case "B":
                    return NTripAuthenticationType.Basic;
                case "D":
                    return NTripAuthenticationType.Digest;
                default:
                    throw new ArgumentException("Invalid stream authentication type.");
            }
        }

        /// <summary>
        /// Accepts only 0, 1 or 2 and casts straight to the enum, so the enum's underlying values
        /// must stay 0 to 2 in that order.
        /// </summary>
        public static NTripStreamCarrierInfoType GetCarrierFromString(string str)
        {
            int i = int.Parse(str);
            if (i < 0 || i > 2)
            {
                throw new ArgumentException("Invalid stream carrier info descriptor.");
            }
            return (NTripStreamCarrierInfoType)i;
        }

        /// <summary>
        /// Reads the Y/N fee field, case-insensitively. Any other value throws.
        /// </summary>
        public static bool GetFeeRequiredFromString(string str)
        {
            switch (str.ToUpper())
            {
                case "Y":
                    return true;
                case "N":
                    return false;
                default:
                    throw new ArgumentException("Invalid fee required field.");
            }
        }

        /// <summary>
        /// Only 0 and 1 are accepted, and 1 means a GGA sentence must be sent with the request.
        /// </summary>
        public static bool GetNmeaRequiredFromString(string str)
        {
            int i = int.Parse(str);
            if (i < 0 || i > 1)
            {
                throw new ArgumentException("Invalid stream authentication type.");
            }
            return i == 1;
        }

        /// <summary>
        /// 0 maps to SingleBase and 1 to Network. Any other integer throws, and non-numeric text
        /// throws FormatException.
        /// </summary>
        public static NTripStreamSolution GetSolutionFromString(string str)
        {
            int i = int.Parse(str);
            if (i < 0 || i > 1)
            {
                throw new ArgumentException("Invalid stream authentication type.");
            }
            return i == 0 ? NTripStreamSolution.SingleBase : NTripStreamSolution.Network;
        }
    }
}
