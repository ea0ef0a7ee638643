/*
 * Defines three internal attributes that record C# nullable-reference annotations and ref-safety
 * rules in metadata. Each stores its constructor argument and may be used once per target.
 */
namespace System.Runtime.CompilerServices
{
    /// <exclude/>
    [global::System.AttributeUsage (global::System.AttributeTargets.Class | global::System.AttributeTargets.Event | global::System.AttributeTargets.Field | global::System.AttributeTargets.GenericParameter | global::System.AttributeTargets.Parameter | global::System.AttributeTargets.Property | global::System.AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : global::System.Attribute
    {
        /// <summary>
        /// A single byte is wrapped in a one-element array, so readers get the same array form that
        /// the byte[] constructor gives.
        /// </summary>
        public NullableAttribute (byte p)
        {
            NullableFlags = new byte [] { p };
        }

        /// <summary>
        /// Stores the caller's array itself, so later changes to that array show through
        /// NullableFlags.
        /// </summary>
        public NullableAttribute (byte[] p)
        {
            NullableFlags = p;
        }
    }

    /// <exclude/>
    [global::System.AttributeUsage (global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Method | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : global::System.Attribute
    {
        /// <summary>
        /// Flag covers a whole class, struct, method, interface or delegate, as the AttributeUsage
        /// targets list.
        /// </summary>
        public NullableContextAttribute (byte p)
        {
            Flag = p;
        }
    }

    /// <exclude/>
    [global::System.AttributeUsage (global::System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : global::System.Attribute
    {
        /// <summary>
        /// Applies only to a module; Version keeps the given int.
        /// </summary>
        public RefSafetyRulesAttribute (int p)
        {
            Version = p;
        }
    }
}
