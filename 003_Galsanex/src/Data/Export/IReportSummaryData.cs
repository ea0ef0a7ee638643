/*
 * One summary block of a report: the source Record, a display Name and an awaited list of
 * ITraitDataRenderer, with metadata requested through includeMetaData, which is false by default.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel.TraitDataValues;

namespace Galsanex.Data.Export;

public interface IReportSummaryData
{
    Record Source { get; }
    string Name { get; }
    Task<IList<ITraitDataRenderer>> GetSummaryData(bool includeMetaData = false);
}
