namespace DorneBex.Core;

/// <summary>
/// Indicates that a property is reactive
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
internal sealed class ReactivePropertyAttribute : Attribute;
