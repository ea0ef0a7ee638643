/*
 * Assembly-level attribute that stores a single string key in its Key property.
 */
using System;

namespace Galsanex.Wpf;

[AttributeUsage(AttributeTargets.Assembly)]
public class GoogleMapsRasterTilesApiKeyAttribute : Attribute
{
    public GoogleMapsRasterTilesApiKeyAttribute(string key)
    {
        Key = key;
    }

    public string Key { get; set; }
}
