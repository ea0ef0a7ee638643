namespace DorneBex.Core;

/// <summary>
/// Indicates that a class is a screen message (e.g. navigates to a screen)
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class ScreenMessageAttribute : Attribute;
