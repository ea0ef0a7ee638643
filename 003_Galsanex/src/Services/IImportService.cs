/*
 * Extends IImportFactory with a single FlowSelector property and adds no methods of its own.
 */
using DorneBex.Core.IO;
using DorneBex.DataSync.IO;
using Galsanex.ViewModel.Map; using Galsanex; using Galsanex.Services;
using Nito.Collections;
using Galsanex.Data.IO.Imports;
using Galsanex.Model;
using Galsanex.ViewModel;

namespace Galsanex.Services;

public interface IImportService : IImportFactory
{
    IImportFlowSelector FlowSelector { get; }
}
