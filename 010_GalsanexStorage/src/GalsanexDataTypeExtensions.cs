using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage;

/// <summary>
/// A set of extensions for the GalsanexDataType enumeration
/// </summary>
public static class GalsanexDataTypeExtensions
{
    /// <summary>
    /// Returns the data type of the object as an enum.
    /// </summary>
    /// <typeparam name="T">The type to determine</typeparam>
    /// <returns>The corresponding GalsanexDataType</returns>
    public static GalsanexDataType GetDataType<T>() where T : class, IGalsanexData
    {
        // Type-based lookup; T is only constrained to IGalsanexData, so an unmatched class returns
        // Undefined rather than failing to compile.
        var type = typeof(T);
        return type.GetDataType();
    }

    /// <summary>
    /// Order matters: exact types first, then name suffixes, then the IProjectUser interface, so
    /// the first rule that matches wins. Undefined, TraitData and MetaData have no case in
    /// ToTableName, which throws for them.
    /// </summary>
    internal static GalsanexDataType GetDataType(this Type type)
    {
        if (type == typeof(RecordType) || type == typeof(RecordTypeEntity))
        {
            return GalsanexDataType.RecordType;
        }

        if (type == typeof(Trait) || type == typeof(TraitEntity))
        {
            return GalsanexDataType.Trait;
        }

        if (type == typeof(RecordTypeTrait) || type == typeof(RecordTypeTraitEntity))
        {
            return GalsanexDataType.RecordTypeTrait;
        }

        if (type == typeof(TemplateData) || type == typeof(TemplateDataEntity))
        {
            return GalsanexDataType.TemplateData;
        }

        // Matches the IProjectUser interface type itself. Classes implementing it are caught by
        // the interface rule at the end.
        if (type == typeof(ProjectUserEntity) || type == typeof(IProjectUser))
        {
            return GalsanexDataType.ProjectUser;
        }

        if (type == typeof(Record) || type == typeof(RecordEntity))
        {
            return GalsanexDataType.Record;
        }

        if (type == typeof(Link) || type == typeof(LinkEntity))
        {
            return GalsanexDataType.Link;
        }

        if (type == typeof(Attachment) || type == typeof(AttachmentEntity))
        {
            return GalsanexDataType.Attachment;
        }

        if (type == typeof(Setting) || type == typeof(SettingEntity))
        {
            return GalsanexDataType.Setting;
        }

        // Any type whose name ends in "TraitData" maps here, whether or not it derives from
        // TraitDataBase.
        if (type == typeof(TraitDataEntity)
            || type == typeof(Model.TraitData.ITraitData)
            || type == typeof(Model.TraitData.TraitDataBase)
            || type.Name.EndsWith("TraitData"))
        {
            return GalsanexDataType.TraitData;
        }

        // Any type whose name ends in "MetaData" maps here, including GalsanexEntityMetaData.
        if (type == typeof(Model.MetaData.MetaDataBase) || type.Name.EndsWith("MetaData"))
        {
            return GalsanexDataType.MetaData;
        }

        // Checked last, so an IProjectUser implementation whose name ends in "TraitData" or
        // "MetaData" maps to those types instead.
        if (type.GetInterfaces().Any(t => t == typeof(IProjectUser)))
        {
            return GalsanexDataType.ProjectUser;
        }

        return GalsanexDataType.Undefined;
    }

    /// <summary>
    /// Converts the <see cref="GalsanexDataType"/> to the SQLite table name.
    /// </summary>
    /// <param name="type">The type to convert.</param>
    /// <returns>The SQLite table name for the type.</returns>
    public static string ToTableName(this GalsanexDataType type) => type switch
    {
        GalsanexDataType.ProjectUser => "galsanex_user",
        GalsanexDataType.RecordType => "galsanex_record_type",
        GalsanexDataType.Trait => "galsanex_trait",
        GalsanexDataType.RecordTypeTrait => "galsanex_record_type_trait",
        GalsanexDataType.TemplateData => "galsanex_template_data",
        GalsanexDataType.Record => "galsanex_record",
        GalsanexDataType.Link => "galsanex_link",
        GalsanexDataType.Setting => "galsanex_setting",
        GalsanexDataType.Attachment => "galsanex_attachment",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };

    /// <summary>
    /// Converts from a SQLite table back to the GalsanexDataType.
    /// </summary>
    /// <param name="tableName">The table name</param>
    /// <returns>The associated enum</returns>
    /// <exception cref="ArgumentOutOfRangeException">If the table is not valid</exception>
    public static GalsanexDataType FromTableName(this string tableName) => tableName switch
    {
        "galsanex_user" => GalsanexDataType.ProjectUser,
        "galsanex_record_type" => GalsanexDataType.RecordType,
        "galsanex_trait" => GalsanexDataType.Trait,
        "galsanex_record_type_trait" => GalsanexDataType.RecordTypeTrait,
        "galsanex_template_data" => GalsanexDataType.TemplateData,
        "galsanex_record" => GalsanexDataType.Record,
        "galsanex_link" => GalsanexDataType.Link,
        "galsanex_setting" => GalsanexDataType.Setting,
        "galsanex_attachment" => GalsanexDataType.Attachment,
        _ => throw new ArgumentOutOfRangeException(nameof(tableName), tableName, null)
    };
}
