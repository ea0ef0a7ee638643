/*
 * Stores nullability flags as a byte array. The single-byte constructor wraps its value in a
 * one-element array. The array constructor keeps the given array reference, so later changes to
 * that array show through NullableFlags.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte b)
        {
            NullableFlags = new byte[] { b };
        }

        public NullableAttribute(byte[] bs)
        {
            NullableFlags = bs;
        }
    }
}
