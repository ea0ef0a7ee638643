/*
 * Decides whether a data source speaks NMEA by collecting its ASCII output during detection and
 * looking for NMEA sentence markers. Items received while detecting are borrowed and kept. On
 * success they are replayed to NmeaProcessor in arrival order, and on failure they are disposed.
 * Outside detection, every item goes straight to NmeaProcessor.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using LorroMex.IO;
using LorroMex.Logging;
using GARRINIX.Properties;
using Environment = System.Environment;

namespace GARRINIX.Devices
{
    public class NmeaGnssReceiver : GnssReceiver
    {
        /// <summary>
        /// Holds the text seen so far during detection. It is cleared at start, at completion, and
        /// whenever a complete line turns out not to be NMEA.
        /// </summary>
        private readonly StringBuilder _dataDetectBuffer = new StringBuilder();
        
        /// <summary>
        /// Also serves as the lock that orders buffered replay against newly arriving data.
        /// </summary>
        private readonly List<GnssDataReceivedEventArgs> _detectionDataReceived = new List<GnssDataReceivedEventArgs>();
        
        public NmeaGnssReceiver(ILogger logger) : base(logger, null, null)
        {
        }
        
        protected NmeaGnssReceiver(ILogger logger, INmeaProcessor nmeaProcessor, ISocketProvider socketProvider) 
            : base(logger, nmeaProcessor, socketProvider)
        {
        }

        public override string ReceiverName => Resources.GenericNmeaReceiver;

        protected override Task<bool> OnDetectionCompleted()
        {
            _dataDetectBuffer.Clear();
            if (!DetectionSuccessful)
            {
                lock (_detectionDataReceived)
                {
                    // On failure the buffered items are only released, never parsed.
                    _detectionDataReceived.ForEach(d => d.Dispose());
                    _detectionDataReceived.Clear();
                }
            }
            return Task.FromResult(DetectionSuccessful);
        }

        protected override DetectionResult OnDetectionSuccessful()
        {
            base.OnDetectionSuccessful();

            lock (_detectionDataReceived)
            {
                try
                {
                    // Runs under the same lock as HandleDetectionData, so data arriving during the
                    // replay waits and is then parsed directly, keeping it behind the buffered
                    // items.
                    foreach (var data in _detectionDataReceived)
                    {
                        NmeaProcessor!.ProcessRawNmeaData(data);
                    }
                }
                finally
                {
                    _detectionDataReceived.ForEach(d => d.Dispose());
                    _detectionDataReceived.Clear();
                }
            }

            return DetectionResult.Success;
        }

        protected override Task OnDetectionStart(IGnssDataProvider dataProvider)
        {
            _dataDetectBuffer.Clear();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Watches for data received on devices. If the receiver is detecting a device this method will handle the detection process.
        /// </summary>
        protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
        {
            if (IsDetecting)
            {
                HandleDetectionData(e);
                return true;
            }
            // Both branches report the data as handled.
            NmeaProcessor!.ProcessRawNmeaData(e);
            return true;
        }

        protected bool CheckForNmeaData(string data)
        {
            // Checks the whole buffer, so markers split across several receives still match. For
            // example, "$GP" in one chunk, or "$" and "\r\n" arriving separately, are both
            // detected.
            if (data.Contains("$GP") || (data.Contains("$") && data.Contains("\r\n")))
            {
                return true;
            }

            if (data.Contains(Environment.NewLine))
            {
                Logger.InfoFormatted("Found data on {0}. NMEA not yet determined.  Data [{1}]", ReceiverName, data);
                // A full line with no NMEA marker is discarded, so a later line is judged on its
                // own.
                _dataDetectBuffer.Clear();
            }

            return false;
        }

        private void HandleDetectionData(GnssDataReceivedEventArgs e)
        {
            lock (_detectionDataReceived)
            {
                // Covers data arriving after the result is known but before detection has fully
                // ended: it is parsed at once instead of being buffered.
                if (!IsDetecting || DetectionSuccessful)
                {
                    Logger.Debug("Received data in the process of completing the detection. Processing data immediately");
                    NmeaProcessor!.ProcessRawNmeaData(e);
                    return;
                }

                // The item is kept before the error-count check, so even a failing detection holds
                // it until OnDetectionCompleted disposes it.
                _detectionDataReceived.Add(e.Borrow());
            }

            if (ErrorCount > MaxDetectionErrorCount)
            {
                Logger.WarnFormatted("Error count {0}", ErrorCount);
                DetectionSuccessful = false;
                SignalDetectionResponseReceived();
                return;
            }

            var data = e.AsciiData;
            _dataDetectBuffer.Append(data);
            Logger.DebugFormatted("Data received {0}: [{1}]", ReceiverName, data);

            var dataString = _dataDetectBuffer.ToString();
            if (CheckForNmeaData(dataString))
            {
                if (!DetectionSuccessful)
                    Logger.InfoFormatted("Detected NMEA data on {0}", ReceiverName);

                DetectionSuccessful = true;
                SignalDetectionResponseReceived();
            }
            else if (dataString.Length > 1800)
            {
                Logger.InfoFormatted("Found a lot of data, but does not appear to be NMEA data.  Assuming this is not an NMEA device");
                DetectionSuccessful = false;
                SignalDetectionResponseReceived();
            }
        }
    }
}
