/*
 * Records named analytics events; the string properties are optional and default to null.
 */
using System.Collections.Generic;

namespace Galsanex.Ioc
{
    public interface IAnalytics
    {
        void TrackEvent(string name, IDictionary<string, string> properties = null);
    }
}
