/*
 * Declares three internal attributes that only store their constructor arguments: a view-model
 * type on a class, a decorated type on a class, and a root name plus namespace on an assembly.
 */
using System;

#nullable enable
// ReSharper disable once CheckNamespace

namespace DorneBex.Core;

#pragma warning disable

#region Core/Attributes.cs

/// <summary>
/// At most one per class, and subclasses don't inherit it, so each view class must carry its own.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class AutoViewAttribute : Attribute
{
	public AutoViewAttribute(Type viewModelType)
	{
		ViewModelType = viewModelType;
	}

	public Type ViewModelType { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class DecoratorAttribute : Attribute
{
	public DecoratorAttribute(Type type)
	{
		DecorateeType = type;
	}

	public Type DecorateeType { get; }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
internal sealed class CompositionRootAttribute : Attribute
{
	public string CompositionRootName { get; }

	public string Namespace { get; }

	/// <summary>
	/// Both strings are stored as given, with no null or empty check.
	/// </summary>
	public CompositionRootAttribute(string compositionRootName, string @namespace)
	{
		CompositionRootName = compositionRootName;
		Namespace = @namespace;
	}
}

#endregion
