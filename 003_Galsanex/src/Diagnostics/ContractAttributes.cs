using System;

namespace Galsanex.Diagnostics.Contracts
{
    /// <summary>
    /// Marks a method whose result depends only on its arguments and which changes no state.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false)]
    public sealed class PureAttribute : Attribute
    {
    }

    /// <summary>
    /// The annotated value is never below <see cref="Minimum"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.ReturnValue)]
    public sealed class AtLeastAttribute : Attribute
    {
        public AtLeastAttribute(double minimum)
        {
            Minimum = minimum;
        }

        public double Minimum { get; }
    }

    /// <summary>
    /// The annotated value is never above <see cref="Maximum"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.ReturnValue)]
    public sealed class AtMostAttribute : Attribute
    {
        public AtMostAttribute(double maximum)
        {
            Maximum = maximum;
        }

        public double Maximum { get; }
    }
}

namespace Galsanex.Diagnostics.Exceptions
{
    /// <summary>
    /// Marks a member whose arguments are not checked for null: the caller guarantees them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Class, Inherited = false)]
    public sealed class ExcludeNullChecksAttribute : Attribute
    {
    }
}
