/*
 * Marker attribute for classes that carries no data; it may appear once and is not inherited.
 */
using System;

namespace Galsanex
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class RouteHostAttribute : Attribute
    {
    }
}
