/*
 * Resolves services by generic type, limited to reference types, or by a Type object, and is
 * disposed asynchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Mvvm.Core
{
    public interface IAppServiceContainer : IAsyncDisposable
    {
        T Get<T>() where T : class;
        object Get(Type type);
    }
}
