using JetBrains.Annotations;

namespace DorneBex.Core;

/// <summary>
/// This attribute indicates an auto view should be generated
/// </summary>
[MeansImplicitUse]
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class AutoViewAttribute(Type viewModelType) : Attribute
{
    /// <summary>
    /// Retrieves the type of view model
    /// </summary>
    public Type ViewModelType { get; } = viewModelType;
}
