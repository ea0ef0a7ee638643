using System;
using System.Diagnostics;

namespace LorroMex
{
/// <summary>
/// Conditional means the attribute is emitted into metadata only when DecoratorGenerator_DEBUG is
/// defined where it is applied; otherwise usages vanish.
/// </summary>
[AttributeUsage( AttributeTargets.Class, Inherited=false, AllowMultiple=false)]
[Conditional("DecoratorGenerator_DEBUG")]
internal sealed class DecoratorAttribute :
    Attribute
{
#region  Class Methods

/// <summary>Initializes a new instance of the
///		<see cref="DecoratorAttribute"/> class</summary>
/// <param name="type">The type being decorated.</param>
public
DecoratorAttribute( Type type )
{ DecorateeType = type; }

/// <summary>Gets value of .DecorateeType associated with the current
///		instance of the <see cref="DecoratorAttribute"/></summary>
public Type DecorateeType { get; }
#endregion
}
}
