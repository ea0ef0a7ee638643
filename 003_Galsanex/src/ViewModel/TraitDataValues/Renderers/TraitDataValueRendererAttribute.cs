using System;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// Names the trait data types a renderer shows; where several renderers fit the same type, the
/// higher SelectionPriority is the one to choose.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class TraitDataValueRendererAttribute : Attribute
{
    public Type[] AssociatedTypes { get; set; } = [];

    public int SelectionPriority { get; set; }
}
