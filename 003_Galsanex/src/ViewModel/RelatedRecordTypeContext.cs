/*
 * Groups an origin record and its subsection traits with an external related record type and its
 * relationship traits, as a positional record with value equality.
 */
using System.Collections.Generic;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;

namespace Galsanex.ViewModel;

public record RelatedRecordTypeContext(Record Origin, ICollection<RecordTypeTrait> OriginSubsectionTraits, RecordType ExternalRelatedRecordType, ICollection<RecordTypeTrait> ExternalRelationshipTraits);
