using JetBrains.Annotations;

namespace DorneBex.Core;

/// <summary>
/// This attribute is used to indicate an injectable type should be referenced in all injectable compositions
/// </summary>
[MeansImplicitUse]
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute : Attribute
{
    /// <summary>
    /// Indicates in what manner this injectable should be referenced
    /// </summary>
    public InjectAs InjectionType { get; }

    /// <summary>
    /// Initializes a new instance of the attribute
    /// </summary>
    /// <param name="injectionType">The manner in which the injectable should be referenced.</param>
    public InjectableAttribute(InjectAs injectionType)
    {
        // AllowMultiple is true, so one type may carry several of these attributes, each with its
        // own injection manner, and the generator sees each instance separately.
        InjectionType = injectionType;
    }
}

/// <summary>
/// This attribute is used to indicate an injectable type should be referenced in all injectable compositions
/// </summary>
/// <typeparam name="TService">Service type</typeparam>
[MeansImplicitUse]
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute<TService> : Attribute
{
    /// <summary>
    /// Indicates in what manner this injectable should be referenced
    /// </summary>
    public InjectAs InjectionType { get; }

    /// <summary>
    /// Initializes a new instance of the attribute 
    /// </summary>
    /// <param name="injectionType">The manner in which the injectable should be referenced.</param>
    public InjectableAttribute(InjectAs injectionType)
    {
        // The generic form names the service type through TService instead of a constructor
        // argument; it also allows several instances on one type, one per service and injection
        // manner.
        InjectionType = injectionType;
    }
}
