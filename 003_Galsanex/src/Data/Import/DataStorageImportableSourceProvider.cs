/*
 * Opens a local database file through one of several storage back ends and exposes each of its
 * leaf record types as an importable source. The static Create checks the path. Initialize then
 * inspects the database type and opens the matching storage. DiscoverImportableSources builds one
 * ImportableRecordTypeSource per leaf form, and all of them share one identifier map so ids are
 * translated the same way across sources. Sources lists their descriptor names, ordered by the
 * nested Graph so that record types referenced by others come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.IO; using DorneBex.Core.IO;
using LorroMex.Logging;
using GARRINIX.CoordinateSystems;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.GeoPackage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;

namespace Galsanex.Data.Import;

public class DataStorageImportableSourceProvider : IImportableSourceProvider, IDisposable
{
    private readonly ISpatialReferenceDirectory _spatialReferenceDirectory;
    /// <summary>
    /// Shared by every source created in DiscoverImportableSources, so a trait or record type id is
    /// mapped once and reused across all of them.
    /// </summary>
    private readonly ImportableDataStorageIdentifierMap _idMap = new();

    private DataStorageImportableSourceProvider(FilePath filePath, ILogger logger, ISpatialReferenceDirectory spatialReferenceDirectory)
    {
        _spatialReferenceDirectory = spatialReferenceDirectory;
        FilePath = filePath;
        Logger = logger;
    }

    public FilePath FilePath { get; }
    public ILogger Logger { get; }

    public IDataStorage? SourceStorage { get; private set; }

    /// <summary>
    /// Keyed by leaf form name, or by record type Id when that name was already taken; null until
    /// discovery finishes.
    /// </summary>
    private Dictionary<string, (ImportableRecordTypeSource source, IReadOnlyList<ImportableField> fields)>?
        ImportableRecordTypes { get; set; }

    public void Dispose()
    {
        // Only these three concrete storage types are disposed; a null SourceStorage, left when
        // initialization did not finish, falls through without action.
        switch (SourceStorage)
        {
            case DataStorage ds:
                ds.Dispose();
                break;
            case GeoPackageDataStorage gds:
                gds.Dispose();
                break;
            case GenericSqliteDataStorage sql:
                sql.Dispose();
                break;
        }
    }

    public string Name => FilePath.Name;
    public IReadOnlyList<string>? Sources { get; private set; }

    public Task<IImportableSource> GetSource(string name)
    {
        // Looks up by the discovery key, so an unknown name throws KeyNotFoundException rather
        // than returning null.
        var source = ImportableRecordTypes![name].source;
        return Task.FromResult<IImportableSource>(source);
    }

    public ImportOptions Options => ImportOptions.Default;

    public static async Task<DataStorageImportableSourceProvider> Create(FilePath filePath, ILogger logger,
        ISpatialReferenceDirectory spatialReferenceDirectory)
    {
        if (filePath == null) throw new ArgumentNullException(nameof(filePath));

        if (!filePath.Exists)
            throw new FileNotFoundException($"The database file does not seem to exist", filePath.FullPath);

        var importSource = new DataStorageImportableSourceProvider(filePath, logger, spatialReferenceDirectory);
        await importSource.Initialize();
        return importSource;
    }

    private async Task Initialize()
    {
        var fileInfo = new FileInfo((string)FilePath);

        var databaseInfo = await DataStorageInspector.GetProjectDatabaseInfo(fileInfo);
        var type = databaseInfo.DatabaseType;

        var info = new LocalStorageInfo(fileInfo.Name, string.Empty, databaseInfo.DetectedProjectId, true, (string)FilePath,
            ((IGalsanexData)ProjectUser.LocalUser).Id);

        // Spatial and generic SQLite files are opened with mode ro, while the V1, V2 and Sqlite
        // types keep the default mode.
        if (type is StorageType.GeoSqlite or StorageType.Geopackage or StorageType.GenericSqlite)
        {
            info = info with { Mode = "ro" };
        }

        IDataStorage storage;
        switch (type)
        {
            case StorageType.V1:
            case StorageType.V2:
            case StorageType.Sqlite:
                var dataStorage = new DataStorage(Logger.ToDebugLogger());
                await dataStorage.Open(info, ProjectUser.LocalUser);
                storage = dataStorage;
                break;
            case StorageType.JsonDirectory:
                throw new NotImplementedException("Cannot import from old Galsanex project format");
            case StorageType.Geopackage:
            case StorageType.GeoSqlite:
                var geoPackage =
                    new GeoPackageDataStorage(Logger.ToDebugLogger(),
                        new GeospatialDataConverter(_spatialReferenceDirectory, Logger));
                await geoPackage.Open(info, ProjectUser.LocalUser);
                storage = geoPackage;
                break;
            case StorageType.GenericSqlite:
                var sql = new GenericSqliteDataStorage(Logger.ToDebugLogger(),
                    new GeospatialDataConverter(_spatialReferenceDirectory, Logger));
                await sql.Open(info, ProjectUser.LocalUser);
                storage = sql;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        await DiscoverImportableSources(storage);
        // Assigned only after discovery succeeds, so a failure while reading forms leaves
        // SourceStorage null.
        SourceStorage = storage;
    }

    private async Task DiscoverImportableSources(IDataStorage storage)
    {
        var rootForms = await storage.GetRootForms();

        var sources = new Dictionary<string, (ImportableRecordTypeSource source, IReadOnlyList<ImportableField> fields)>();
        foreach (var rootForm in rootForms)
        {
            var leafForms = await storage.GetLeafForms(rootForm);
            foreach (var recordType in leafForms)
            {
                var key = recordType.Name;
                // Duplicate names fall back to the record type Id as key; for example two leaf
                // forms named Sites with Ids a and b are stored under Sites and b. A repeated Id
                // would overwrite the earlier entry.
                if (sources.ContainsKey(key))
                {
                    Logger.Warn(storage.ActiveDatabasePath + " already has a record type name " + recordType.Name);
                    Logger.Error("Import provider contains multiple source with the same record type name");
                    key = recordType.Id;
                }

                var source = new ImportableRecordTypeSource(storage, recordType, _idMap, key);
                var fields = await source.GetFields();
                sources[key] = (source, fields);
            }
        }

        ImportableRecordTypes = sources;
        // Sources holds descriptor names in dependency order, while ImportableRecordTypes keeps
        // the discovery keys.
        Sources = new Graph(sources.Values.ToList()).TopologicalSort();
    }

    /// <summary>
    /// Dependency graph over the discovered sources, with one node per record type Id; edges come
    /// from fields that reference another record type.
    /// </summary>
    internal class Graph
    {
        private readonly Dictionary<string, Node> _nodes = new();
        
        internal record Node
        {
            public (ImportableRecordTypeSource Source, IReadOnlyList<ImportableField> Fields) Source { get; }
            
            public Node((ImportableRecordTypeSource Source, IReadOnlyList<ImportableField> Fields) source)
            {
                Source = source;
                // Every field whose trait names a related record type adds that Id as a
                // dependency; ids with no node in the graph are skipped during sorting.
                Dependencies = source.Fields
                    .Where(f => f.Trait.RelatedRecordTypeId != null)
                    .Select(f => f.Trait.RelatedRecordTypeId!)
                    .ToList();
            }

            public string Id => Source.Source.RecordType.Id;
            public IReadOnlyList<string> Dependencies { get; }
        }

        public Graph(List<(ImportableRecordTypeSource Source, IReadOnlyList<ImportableField> Fields)> list)
        {
            foreach (var (source, fields) in list)
            {
                AddNode((source, fields));
            }
        }

        public void AddNode((ImportableRecordTypeSource Source, IReadOnlyList<ImportableField> Fields) source)
        {
            var node = new Node(source);
            // TryAdd keeps the first node for a repeated record type Id and drops later ones, so
            // they never appear in Sources.
            _nodes.TryAdd(node.Id, node);
        }

        /// <summary>
        /// Depth-first post-order: each node is appended after the nodes it depends on. For
        /// example, if A references B, visiting A first recurses into B, giving the order B then A.
        /// </summary>
        public List<string> TopologicalSort()
        {
            var visited = new HashSet<string>();
            var stack = new List<string>();

            foreach (var node in _nodes.Values)
            {
                TopologicalSortUtil(node, visited, stack);
            }
            // return the topological sort by the names of the nodes
            return stack.Select(id => _nodes[id].Source.Source.Descriptor.Name).ToList();
        }

        private void TopologicalSortUtil(Node node, HashSet<string> visited, List<string> result)
        {
            if (visited.Contains(node.Id))
            {
                return;
            }

            // Marking before recursing stops cycles: in A to B to A, the second visit of A returns
            // at once, so B is added before A and no error is raised.
            visited.Add(node.Id);

            foreach (var dependencyId in node.Dependencies)
            {
                if (_nodes.ContainsKey(dependencyId) && !visited.Contains(dependencyId))
                {
                    var dependenceA = _nodes[dependencyId];
                    TopologicalSortUtil(dependenceA, visited, result);
                }
            }

            result.Add(node.Id);
        }

    }
}
