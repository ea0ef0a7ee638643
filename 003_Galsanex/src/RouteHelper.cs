/*
 * Builds a route name from a type's simple name by deleting each listed word wherever it occurs.
 * For example, MapPageViewModel becomes Map.
 */
using System;

namespace Galsanex;

public static class RouteHelper
{
    public static string GetRouteName(Type type)
    {
        return type.Name
            .Replace("ViewModel", string.Empty)
            .Replace("Page", string.Empty)
            .Replace("Message", string.Empty)
            .Replace("ScreenRequest", string.Empty);
    }
}
