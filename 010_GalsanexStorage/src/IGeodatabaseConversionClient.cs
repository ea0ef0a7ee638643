using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galsanex.Storage
{
    /// <summary>
    /// Hands a GeoPackage export to the cloud service that converts it into a file geodatabase:
    /// a conversion is requested, the source file is uploaded for it, and the upload is confirmed
    /// so that the service queues the conversion.
    /// </summary>
    public interface IGeodatabaseConversionClient
    {
        /// <summary>
        /// Asks the service for a new conversion of the named source file.
        /// </summary>
        Task<GeodatabaseConversion> RequestConversion(string fileName);

        /// <summary>
        /// Uploads the source file for the conversion, reporting the bytes sent so far. Returns
        /// false if the service did not accept the upload.
        /// </summary>
        Task<bool> UploadSource(GeodatabaseConversion conversion, string filePath, CancellationToken token, IProgress<long> progress);

        /// <summary>
        /// Tells the service the upload of the named file is complete. Returns false if the
        /// conversion could not be queued.
        /// </summary>
        Task<bool> ConfirmUpload(string conversionId, string fileName);
    }

    /// <summary>
    /// A conversion the service has opened for one source file.
    /// </summary>
    public class GeodatabaseConversion
    {
        public string ConversionId { get; set; }
    }
}
