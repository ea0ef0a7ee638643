namespace DorneBex.Core;

/// <summary>
/// Determines how the injected class should be handled
/// </summary>
internal enum InjectAs
{
    /// <summary>
    /// A new instance will be created
    /// </summary>
    Transient,

    /// <summary>
    /// A singleton will be stored and retrieved when that Service Type is injected again
    /// </summary>
    Singleton,

    /// <summary>
    /// If the service already exists then is is used, otherwise the singleton will be registered against the Forwarded Service Types
    /// </summary>
    ForwardSingleton
}
