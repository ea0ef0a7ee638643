/*
 * Works out which record types (forms) an import may target by choosing one storage query. The
 * choice depends on whether a parent record type, an origin record type, both or neither is given.
 */
using LorroMex.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.Storage.Model;

namespace Galsanex.Data.Import
{
    public sealed class ImportableRecordTypeFilter
    {
        private readonly IDataStorage _dataStorage;
        private readonly ILogger _logger;

        public ImportableRecordTypeFilter(IDataStorage dataStorage, ILogger logger)
        {
            _dataStorage = dataStorage ?? throw new ArgumentNullException(nameof(dataStorage));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }


        /// <summary>
        /// Finds forms that can be selected to import records to.  
        /// </summary>
        public async Task<IReadOnlyList<RecordType>> FindSelectableRecordTypesForImport(IImportableSource importableSource, RecordType? parentRecordType, RecordType? originRecordType)
        {
            IEnumerable<RecordType> results;
            // Both given: child forms of the parent that relate to the origin. Parent only: its
            // child forms. Origin only: forms related to it. Neither: the root forms.
            if (parentRecordType is not null && originRecordType is not null)
            {
                results = await _dataStorage.GetChildFormsWithRelationship(parentRecordType, originRecordType);
            }
            else if (parentRecordType is not null)
            {
                results = await _dataStorage.GetChildForms(parentRecordType).ConfigureAwait(false);
            }
            else if (originRecordType is not null)
            {
                results = await _dataStorage.GetRelatedForms(originRecordType);
            }
            else
            {
                results = await _dataStorage.GetRootForms().ConfigureAwait(false);
            }

            // Materialised into a list so callers get a fixed snapshot rather than a lazily
            // evaluated sequence.
            return results.ToList();
        }
    }
}
