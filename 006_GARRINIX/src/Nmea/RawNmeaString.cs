/*
 * Wraps a raw NMEA sentence string. It locates the sentence's components once at construction,
 * then builds a RawNmeaStringComponents from the cached positions on each GetComponents call.
 */
using System;
using System.Runtime.InteropServices;

namespace GARRINIX.Nmea
{
    [StructLayout(LayoutKind.Auto)]
    public sealed class RawNmeaString
    {
        private readonly ((int, int), (int, int), (int, int), int?) _components;

        private readonly string _rawNmeaString;

        public RawNmeaString(string rawNmeaString)
        {
            // Null or whitespace input throws ArgumentException, and the implicit conversion from
            // string throws the same way.
            if (string.IsNullOrWhiteSpace(rawNmeaString))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(rawNmeaString));
            }

            _rawNmeaString = rawNmeaString;

            // The positions found here are reused by every GetComponents call, so FindComponents
            // is not called again.
            _components = RawNmeaStringComponents.FindComponents(rawNmeaString.AsSpan());
        }

        public static implicit operator RawNmeaString(string rawNmeaString)
        {
            return new RawNmeaString(rawNmeaString);
        }

        public static implicit operator string(RawNmeaString rawNmeaString)
        {
            return rawNmeaString._rawNmeaString;
        }

        public ReadOnlyMemory<char> AsMemory()
        {
            return _rawNmeaString.AsMemory();
        }

        public RawNmeaStringComponents GetComponents()
        {
            return new RawNmeaStringComponents(_rawNmeaString.AsSpan(), _components);
        }

        public override string ToString()
        {
            return _rawNmeaString;
        }
    }
}
