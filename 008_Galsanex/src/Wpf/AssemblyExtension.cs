using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Galsanex.Wpf;

/// <summary>
/// Provides extension methods for <see cref="Assembly"/>
/// </summary>
public static class AssemblyExtension
{
    /// <summary>
    /// Get an enumerable of custom attributes
    /// </summary>
    /// <typeparam name="T">The attribute type</typeparam>
    /// <param name="provider">this</param>
    /// <param name="inherit">True to retrieve attributes from inheriting types</param>
    /// <returns>An enumerable of attributes of the specified type</returns>
    public static IEnumerable<T> GetCustomAttributes<T>(this ICustomAttributeProvider provider, bool inherit)
        where T : Attribute
    {
        // OfType drops any result not of type T and gives a typed sequence instead of object[].
        return provider.GetCustomAttributes(typeof(T), inherit).OfType<T>();
    }
}
