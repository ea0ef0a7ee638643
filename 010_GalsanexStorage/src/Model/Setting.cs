/*
 * A setting wraps a SettingEntity and exposes its key, secondary key, value and scope. The public
 * constructor builds the id through SettingEntity.CreateId from the key, secondary key, type and
 * owner, and gives the new entity that same id. OnUpdate swaps in a newer entity.
 */
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galsanex.Storage.Model;

/// <summary>
///     A stored setting: a value under a key (and optional secondary key) in a <see cref="SettingType"/> scope.
/// </summary>
public record Setting : GalsanexData
{
    protected override Type EqualityContract => typeof(Setting);

    internal Setting(SettingEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
    }

    public Setting(string key, string? secondaryKey, object? value, string? ownedById, SettingType type, string? reservedName = null)
        : base(GalsanexDataType.Setting, ownedById, SettingEntity.CreateId(key, secondaryKey, (int)type, ownedById), reservedName)
    {
        Entity = new SettingEntity(key, secondaryKey, value, ownedById, (int)type) { Id = Id, ReservedName = reservedName };
    }

    internal SettingEntity Entity { get; private set; }

    public string Key => Entity.Key;

    public string? SecondaryKey => Entity.SecondaryKey;

    public object? Value => Entity.Value;

    /// <summary>
    /// A null stored type reads as the enum's zero value.
    /// </summary>
    public SettingType Type => (SettingType)(Entity.Type ?? 0);

    /// <summary>
    ///     The value read as <typeparamref name="T"/>; default when it cannot be read as one.
    /// </summary>
    public T? GetValue<T>()
    {
        try
        {
            // The cases are tried in order. A value already of type T is returned as it is. A
            // JToken is converted with the metadata settings. A string is parsed as JSON unless T
            // is string. Anything else goes through a JToken. For example, the string "42" with T
            // as int is not an int, so it is parsed and gives 42.
            return Value switch
            {
                null => default,
                T t => t,
                JToken token => token.ToObject<T>(JsonSerializer.Create(JsonSerializeHelper.MetaDataSerializerSettings)),
                string s when typeof(T) != typeof(string) => JsonConvert.DeserializeObject<T>(s, JsonSerializeHelper.MetaDataSerializerSettings),
                _ => JToken.FromObject(Value).ToObject<T>()
            };
        }
        catch (JsonException)
        {
            return default;
        }
        catch (ArgumentException)
        {
            return default;
        }
    }

    internal override bool AllExistingRelatedObjectsAreActive => true;

    internal override bool OnUpdate(GalsanexEntity entity, ICachedDataStorage storage)
    {
        var settingEntity = (SettingEntity)entity;
        // When == reports the entities as equal, the setting is left as it is and false is
        // returned.
        if (Entity == settingEntity)
        {
            return false;
        }

        Entity = settingEntity;
        return true;
    }

    public override int GetHashCode() => base.GetHashCode();
}
