using System;
using System.Diagnostics;

namespace Mvvm.Core
{
    /// <summary>Applies to auto properties, generates validation code for a property when used with the AutoProperty attribute.</summary>
    /// <remarks>Conditionally compiled to reduce runtime overhead.</remarks>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    [Conditional("AutoPropertyGenerator_DEBUG")]
    internal sealed class ObservablePropertyAttribute : Attribute
    {

    }
}
