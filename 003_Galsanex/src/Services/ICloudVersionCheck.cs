/*
 * Runs one awaited cloud version check that yields a bool. The optional force flag is false unless
 * the caller passes true.
 */
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Microsoft.Extensions.Logging;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;
using Microsoft.Datasync.Client;
using DorneBex.Licensing.Exceptions; using Galsanex.Exceptions;
using System.Net.Http;

namespace Galsanex.Services;

public interface ICloudVersionCheck
{
    Task<bool> CheckCloudVersionAsync(bool force = false);
}
