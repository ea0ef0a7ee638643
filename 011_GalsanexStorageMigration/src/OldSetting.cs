/*
 * Reads one row of the old settings table. Depending on Key1, it converts the row either into a
 * new Setting or into an OldDatabaseInfo fragment.
 */
using SQLite;
using Galsanex.Shared;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Migration;

[Table("settings")]
public partial class OldSetting : OldModel
{
    [Column("primary_key")]
    public string PrimaryKey
    {
        get;
        set;
    }

    [Column("key1")]
    public string Key1
    {
        get;
        set;
    }

    [Column("key2")]
    public string Key2
    {
        get;
        set;
    }

    [Column("number_value")]
    public double? NumberValue
    {
        get;
        set;
    }

    [Column("string_value")]
    public string StringValue
    {
        get;
        set;
    }

    public Setting ToSetting()
    {
        switch (Key1)
        {
            case SettingConstants.InitialGroupSyncCompleted:
            case SettingConstants.InitialSyncCompleted:
                return null;                // Not used in the new datasync model, so no need to migrate
        }
        // StringValue takes precedence, and a number is stored as its string form, so a row with
        // only NumberValue 3 gives the value "3". Local creation and update times become Unix
        // milliseconds.
        return new LocalSetting(Key1, StringValue ?? NumberValue?.ToString(), Key2) with
            {
                Entity = Entity with
                {
                    CreatedAt = LocalCreate.ToUnixTimeMilliseconds(),
                    UpdatedAt = LocalUpdate.ToUnixTimeMilliseconds(),
                    Deleted   = Deleted
                }
            };
    }

    /// <summary>
    /// A known key fills its single field only when its value is present. A SeedData string, or any
    /// other key that has a string, is parsed whole by DeserializeDatabaseInfo. For other keys a
    /// parse failure yields null instead of throwing, and an empty value also yields null.
    /// </summary>
    public OldDatabaseInfo ToDatabaseInfo()
    {
        switch (Key1)
        {
            case OldSettingKeys.Color when !string.IsNullOrEmpty(StringValue):
                return new OldDatabaseInfo { Color = StringValue };
            case OldSettingKeys.DisplayName when !string.IsNullOrEmpty(StringValue):
                return new OldDatabaseInfo { Name = StringValue };
            case OldSettingKeys.Icon when NumberValue.HasValue:
                return new OldDatabaseInfo { Icon = (int)NumberValue };
            case OldSettingKeys.SeedData when !string.IsNullOrEmpty(StringValue):
                return DeserializeDatabaseInfo();
            case OldSettingKeys.TenantId:
                // OfflineOnly is true only when the string equals the false constant. A null
                // tenant string therefore gives OfflineOnly false.
                return new OldDatabaseInfo { OfflineOnly = StringValue == SettingConstants.FalseValue };
            default:
                try
                {
                    return !string.IsNullOrEmpty(StringValue) ? DeserializeDatabaseInfo() : null;
                }
                catch
                {
                    return null;
                }
        }
    }
}
