namespace Galsanex.Storage
{
    /// <summary>
    /// The kinds of objects kept in a project storage; each maps to one table (see GalsanexDataTypeExtensions).
    /// </summary>
    public enum GalsanexDataType
    {
        Undefined = 0,
        ProjectUser = 1,
        RecordType = 2,
        Trait = 3,
        RecordTypeTrait = 4,
        TemplateData = 5,
        Record = 6,
        TraitData = 7,
        Link = 8,
        LinkData = 9,
        Attachment = 10,
        Setting = 11,
        MetaData = 12,
    }

    /// <summary>
    /// The role a user holds in a project. Permissions follow from it (RoleExtensions.GetPermissions).
    /// </summary>
    public enum Role
    {
        Unassigned = 0,
        Unauthorized = 1,
        Viewer = 2,
        Read = 3,
        Writer = 4,
        Editor = 5,
        ProjectManager = 6,
        ProjectAdmin = 7,
        Admin = 8,
        Owner = 9,
        SuperAdmin = 10,
    }

    /// <summary>
    /// How lists of records and projects are ordered.
    /// </summary>
    public enum SortOption
    {
        Default = 0,
        Name,
        Created,
        Updated,
        RecordDate,
        Recent,
        Newest,
        Alphabetical,
        ClosestMatch,
        CustomDateRange,
        TraitDateTime,
        User,
        Directory,
        DateReversed,
    }

    /// <summary>
    /// The format of a database file found on disk.
    /// </summary>
    public enum StorageType
    {
        Unknown = 0,
        Error,
        Project,
        V1,
        V2,
        Sqlite,
        SqliteLegacy,
        GenericSqlite,
        GeoSqlite,
        Geopackage,
        JsonDirectory,
        Sqlite2,
    }

    /// <summary>
    /// The scope a setting is saved under. Local (1) settings are kept per user (SettingEntity.CreateId).
    /// </summary>
    public enum SettingType
    {
        Project = 0,
        Local = 1,
        LocalProject = 2,
        Offline = 3,
        GlobalSetting = 4,
        Device = 5,
        Temporary = 6,
        Program = 7,
        Data = 8,
    }

    /// <summary>
    /// The kind of template data row.
    /// </summary>
    public enum TemplateDataType
    {
        SelectableValue = 0,
        ProjectHierarchy = 1,
        SequenceNumber = 2,
        ProjectWorkflow = 3,
    }
}

namespace DorneBex.DataSync
{
    /// <summary>
    /// What a user may do in a project; a role grants a combination (RoleExtensions.GetPermissions).
    /// </summary>
    [Flags]
    public enum Permissions
    {
        None = 0,
        ViewProject = 1,
        StorageRead = 1 << 1,
        Write = 1 << 2,
        Edit = 1 << 3,
        Delete = 1 << 4,
        CreateDelete = 1 << 5,
        EditForms = 1 << 6,
        ManageRecordTypes = 1 << 7,
        ManageTemplates = 1 << 8,
        ViewEditTemplate = 1 << 9,
        UpdateProject = 1 << 10,
        CanImportOverrideDataTemplate = 1 << 11,
        Manage = 1 << 12,
        Admin = 1 << 13,
        Read = ViewProject | StorageRead,
        WriterRole = Read | Write,
        EditorRole = WriterRole | Edit | Delete | CreateDelete,
        AdminRole = EditorRole | EditForms | ManageRecordTypes | ManageTemplates | ViewEditTemplate | UpdateProject | CanImportOverrideDataTemplate | Manage | Admin,
        All = AdminRole,
    }
}
