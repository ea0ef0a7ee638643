namespace DorneBex.Core;

/// <summary>
/// Used to define a decorator for a given type.
/// </summary>
/// <remarks>
/// This is solely used as metadata for the source generator to associate a decorator with a given type.
/// </remarks>
/// <param name="type">The decoratee type</param>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class DecoratorAttribute(Type type) : Attribute
{
    /// <summary>
    /// Retrieves the decoratee type.
    /// </summary>
    public Type DecorateeType { get; } = type;
}
