using System;

namespace LorroMex
{
    /// <summary>
    /// Creates or looks up the app's services by type (the app's container stands behind it).
    /// </summary>
    public interface IAppServiceProvider
    {
        object Get(Type type);

        T Get<T>();
    }
}
