/*
 * Gives condition editing a record type and its settable, nullable form-level conditional action
 * metadata.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Model;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

public interface IRecordTypeConditionHost 
{
    ConditionalActionMetaData? FormConditionMetaData { get; set; }
    RecordType RecordType { get; }
}
