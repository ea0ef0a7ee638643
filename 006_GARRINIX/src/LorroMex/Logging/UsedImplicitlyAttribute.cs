using System;

namespace LorroMex.Logging
{
    /// <summary>
    /// Marks a symbol that is used only through reflection, binding or a container, so that code
    /// analysis does not report it as unused.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}
