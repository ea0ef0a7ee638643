using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.Workspaces;


/// <summary>
/// The list of column headers for one record type; it reloads itself when traits of that type are
/// inserted. Dispose it to release the storage subscription.
/// </summary>
public class RecordTypeHeaders : List<RecordDataColumnHeader>, IDisposable
{
    private readonly IAppSettings _settings;
    private readonly IProjectStorage _storage;
    public RecordTypeHeaders(RecordType recordType, IProjectStorage storage)
    {
        RecordType = recordType;
        _storage = storage;
        _storage.DataInserted += OnDataInserted;
        // Settings are resolved once here, so later unit changes apply only on the next reload.
        _settings = storage.App.Ioc.Get<IAppSettings>();
    }

    public RecordType RecordType { get; }

    public void Dispose()
    {
        _storage.DataInserted -= OnDataInserted;
    }
    
    public async Task LoadDefaultHeaders()
    {
        var logger = _storage.Logger;
        // Headers are built outside the lock; only comparing and replacing the list is serialized.
        var listHeaders = await RecordDataColumnHeader.CreateFormHeader(_storage,
            _settings.UnitSystem,
            _settings.UnitPreference,
            RecordType)
            .ConfigureAwait(false);

        lock (this)
        {
            // Prevent two threads into this method from stomping on each other
            if (listHeaders.SequenceEqual(this))
            {
                logger.LogTrace("Headers are already created for {RecordType} ({Count})", RecordType.Name, Count);
            }
            else
            {
                // Clearing only matters when there are old headers to replace; the first load
                // simply appends.
                if (Count > 0)
                {
                    logger.LogDebug("Headers changed for {RecordType}", RecordType.Name);
                    Clear();
                }
                
                AddRange(listHeaders);
                
                // Remove all exploded traits that would be included, except for a few exceptions. Note we do this
                // after adding them all so that if the user has the exploded trait enabled, the flag will be preserved
                // through the clear/add above:
                if (this.Any(h => h.Type == RecordColumnHeaderType.ExplodedTrait))
                    RemoveAll(IsIgnorableExplodedTrait);
            }
        }
    }
    
    /// <summary>
    /// Reacts only when the inserted objects include a trait belonging to this record type; changes
    /// to other record types are ignored.
    /// </summary>
    private void OnDataInserted(object sender, DataObjectChangedEventArgs e)
    {
        if (e.ChangedTypesInclude<RecordTypeTrait>()
            && e.DataObjects.OfType<RecordTypeTrait>().Any(r => r.RecordType == RecordType))
        {
            // While the trait headers are being changed (as a result of changing usage settings),
            // we need to make sure to update the headers. This uses the "properties changed" event:
            e.AddHandlingTask(LoadDefaultHeaders);
        }
    }

    /// <summary>
    /// Returns true only for exploded GPS point headers that have an index and are either grid or
    /// geographic value types, or are one of the listed index values. Everything else is kept.
    /// </summary>
    private bool IsIgnorableExplodedTrait(RecordDataColumnHeader h)
    {
        if (h.Trait?.DataType == DataType.GeoSpatial
            && h.Type == RecordColumnHeaderType.ExplodedTrait)
        {
            if (h.ExplodedIndex.HasValue)
            {
                // We always allow the index columns and accuracy/dilution columns to be exploded (the user may turn the columns on
                // in a list), which results in the NULL defaults that can be easily overlooked...
                switch ((GeoPointExplodedIndexes)h.ExplodedIndex.Value)
                {
                    // ...but we *will* include the static values (grid north/east, or lat/lon). These should
                    // never be visible by default (the traditional display of location is enough)...
                    case GeoPointExplodedIndexes.RawY:
                    case GeoPointExplodedIndexes.RawX:
                    case GeoPointExplodedIndexes.Latitude:
                    case GeoPointExplodedIndexes.Longitude:
                    // ...and finally, the ellipsoidal height, which shouldn't be visible by default
                    // because it's useless in most contexts unless the user has derived grid accuracy
                    // turned on, which would include this field anyway:
                    case GeoPointExplodedIndexes.EllipsoidalHeight:
                        return true;
                }
            }
        }

        return false;
    }
}
