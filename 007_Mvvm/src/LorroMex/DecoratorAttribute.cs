using System;
using System.Diagnostics;

namespace LorroMex
{
    /// <summary>
    /// Marks a class to give a hint while using decorator generator.
    /// </summary>
    [Conditional("DecoratorGenerator_DEBUG")]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class DecoratorAttribute : Attribute
    {
        /// <summary>
        /// Because of the Conditional attribute, uses of this attribute are dropped from compiled
        /// output unless DecoratorGenerator_DEBUG is defined.
        /// </summary>
        public DecoratorAttribute(Type type)
        {
            DecorateeType = type;
        }
        public Type DecorateeType { get; }
    }
}
