namespace DorneBex.Core
{
    // Used to define generic service registration
    internal enum InjectAs
    {
        /// <summary>
        /// Creates a new instance for every resolution.
        /// </summary>
        Transient,
        Singleton,
        /// <summary>
        /// Resolves through another registered singleton instead of creating its own.
        /// </summary>
        ForwardSingleton
    }
}
