/*
 * Declares async creation of a vector tile from a reference file, with optional progress messages.
 */
using System;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using System.Threading.Tasks;
using Galsanex.Services;

namespace Galsanex.Wpf.Services.GDAL
{
    public interface IVectorTileCreationService
    {
        Task<string> CreateVectorTileFromReferenceFile(string path, Action<string, long?, long?>? progressMessage);
    }
}
