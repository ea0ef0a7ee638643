/*
 * Names a route and accepts string key-value query parameters to apply.
 */
using System.Collections.Generic;

namespace Mvvm.Core
{
    public interface IRoutableScreenRequest
    {
        string RouteName { get; }
        void ApplyQueryAttributes(IDictionary<string, string> parameters);
    }
}
