using System.Collections.Generic;
using System.Linq;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Template;

namespace Galsanex.Storage
{
    /// <summary>
    /// The kind of change a data object went through.
    /// </summary>
    public enum ChangeType
    {
        Insert = 0,
        Update = 1,
        Delete = 2,
        Add = 3,
    }

    /// <summary>
    /// An object stored in a project storage: identified by its type and Id.
    /// </summary>
    public interface IGalsanexData
    {
        string Id { get; }

        GalsanexDataType EntityType { get; }
    }

    /// <summary>
    /// A member of a project.
    /// </summary>
    public interface IProjectUser : IGalsanexData
    {
        string Name { get; }

        string Email { get; }

        Role Role { get; }
    }

    /// <summary>
    /// The log the storage writes to. Callers also log through it with the Microsoft.Extensions.Logging
    /// extension methods (LogDebug, LogInformation, LogWarning, LogError).
    /// </summary>
    public interface IDebugLogger : Microsoft.Extensions.Logging.ILogger
    {
        void Debug(object message);
        void Debug(object message, Exception exception);
        void Info(object message);
        void Info(object message, Exception exception);
        void Warn(object message);
        void Warn(object message, Exception exception);
        void Error(object message);
        void Error(object message, Exception exception);
        void Fatal(object message);
        void Fatal(object message, Exception exception);
    }

    /// <summary>
    /// Raised when data objects of a storage were inserted, updated or deleted. Handlers may add work
    /// through AddHandlingTask; the storage awaits it.
    /// </summary>
    public class DataObjectChangedEventArgs : SimpleAsyncEventArgs
    {
        public DataObjectChangedEventArgs(IGalsanexData dataObject, ChangeType changeType)
            : this(new[] { dataObject }, changeType)
        {
        }

        public DataObjectChangedEventArgs(IEnumerable<IGalsanexData> dataObjects, ChangeType changeType, IEnumerable<GalsanexDataType> dataTypes = null)
        {
            DataObjects = dataObjects.ToList();
            ChangeType = changeType;
            DataTypes = (dataTypes ?? DataObjects.Select(d => d.EntityType)).Distinct().ToList();
        }

        public IReadOnlyList<IGalsanexData> DataObjects { get; }

        public ChangeType ChangeType { get; }

        public IReadOnlyList<GalsanexDataType> DataTypes { get; }

        /// <summary>
        /// Whether objects of the storage type <typeparamref name="T"/> are among the changed ones.
        /// </summary>
        public bool ChangedTypesInclude<T>() where T : class, IGalsanexData
            => DataTypes.Contains(GalsanexDataTypeExtensions.GetDataType<T>());
    }

    /// <summary>
    /// Where a project is kept on this device and, for cloud projects, the service it syncs with.
    /// </summary>
    public record LocalStorageInfo(
        string Name,
        string SubscriptionId,
        string ProjectId,
        bool IsLocal,
        string Filepath,
        string UserId = null,
        string Color = null,
        int? Icon = null,
        string FolderPath = null,
        Uri ServiceUri = null,
        string Mode = null,
        string MetaData = null,
        bool IsMasterTemplate = false,
        string MasterTemplateProjectId = null,
        string MasterTemplateName = null,
        string Location = null)
    {
        /// <summary>
        /// Subscription of projects that are not licensed to a subscription.
        /// </summary>
        public const string UnlicensedSubscriptionId = "unlicensed";

        /// <summary>
        /// Service address of projects that are kept only on this device.
        /// </summary>
        public static readonly Uri LocalUri = new Uri("file://localhost/");

        /// <summary>
        /// The storage format of the file; set when the file is inspected.
        /// </summary>
        public StorageType StorageType { get; set; }

        /// <summary>
        /// Spatial reference id of the geometries of the storage.
        /// </summary>
        public int? Srid { get; init; }

        /// <summary>
        /// The project's attachments are being moved to new cloud storage; cleared once the move completes.
        /// </summary>
        public bool IsMigratingAttachments { get; init; }

        /// <summary>
        /// Opened read only (mode "ro").
        /// </summary>
        public bool IsReadonly => Mode == "ro";

        /// <summary>
        /// Info and user to open the file at <paramref name="filepath"/> read only, as the local user.
        /// </summary>
        public static (LocalStorageInfo info, IProjectUser user) GetLocalReadonlyInfo(string filepath, string projectId = null)
        {
            var user = ProjectUser.LocalUser;
            var info = new LocalStorageInfo(Path.GetFileNameWithoutExtension(filepath), UnlicensedSubscriptionId, projectId ?? GalsanexId.New(), true, filepath, user.Id, Mode: "ro");
            return (info, user);
        }
    }

    /// <summary>
    /// A project that lives on the service; the current user holds <see cref="Role"/> in it.
    /// </summary>
    public record CloudStorageInfo(
        string Name,
        string SubscriptionId,
        string ProjectId,
        string Path,
        Role Role,
        string Color = null,
        int? Icon = null)
        : LocalStorageInfo(Name, SubscriptionId, ProjectId, false, null, null, Color, Icon, Path)
    {
        public string ProjectName => Name;

        /// <summary>
        /// When the project was created on the service.
        /// </summary>
        public DateTimeOffset CreatedAt { get; init; }

        /// <summary>
        /// The project belongs to a subscription (it is not an unlicensed project).
        /// </summary>
        public bool IsSubscribed => !string.IsNullOrEmpty(SubscriptionId) && SubscriptionId != UnlicensedSubscriptionId;
    }
}
