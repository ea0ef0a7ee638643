/*
 * Hides chosen JSON properties when serializing. IgnoreProperty collects names per type, and
 * CreateProperty runs as Json.NET builds each type's contract and marks matching properties as
 * ignored. Json.NET caches contracts on the resolver, so ignores should be registered before a
 * type is first serialized.
 */
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Galsanex.Storage.Model.Entity;

/// <summary>
/// A contract resolver that leaves out the given JSON properties of a type and of the types derived from it.
/// </summary>
public class PropertyRenameAndIgnoreSerializerContractResolver : DefaultContractResolver
{
    private readonly Dictionary<Type, HashSet<string>> _ignores = new();

    public void IgnoreProperty(Type type, params string[] jsonPropertyNames)
    {
        if (!_ignores.TryGetValue(type, out var names))
        {
            _ignores[type] = names = new HashSet<string>();
        }

        // Repeated calls for the same type add to its set, and a name given twice is kept once.
        names.UnionWith(jsonPropertyNames);
    }

    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);
        foreach (var (type, names) in _ignores)
        {
            // A match needs the registered type to be the declaring type or a base of it, and the
            // name to be either the JSON name or the member name. For example, ignoring "custom"
            // on MetaDataBase hides RecordTypeMetaData.CustomMetaData.
            if (type.IsAssignableFrom(property.DeclaringType) && (names.Contains(property.PropertyName!) || names.Contains(member.Name)))
            {
                property.ShouldSerialize = _ => false;
                property.Ignored = true;
            }
        }

        return property;
    }
}
