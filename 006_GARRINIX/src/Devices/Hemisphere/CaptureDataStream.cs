/*
 * Records data from the current receiver into a file in the capture folder. UpdateReceiver hooks
 * OnDataProcessed to the receiver's DataProcessed event, and OnDataProcessed passes each event on
 * through WriteDataFromInput only while capture is on. EnableNmea opens a timestamped file,
 * attaches the NMEA handler and starts a 3-second check that cancels capture and deletes the file
 * if no event has reached a handler. Handlers push items onto concurrent queues and drain them to
 * the writer, flushing about every 20 s of capture time. DisableDataCapture detaches the handlers,
 * flushes and closes the writers, and returns the file name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipelines;
using System.Linq;
using System.Threading.Tasks;
using LorroMex;
using GARRINIX.Nmea;
using Timer = System.Timers.Timer;

namespace GARRINIX.Devices.Hemisphere
{
    public class CaptureDataStream
    {
        public event EventHandler<GnssProcessedDataEventArgs> WriteDataFromInput;
        public event EventHandler                             CancelCaptureCallback;

        public string CapturingFileName { get; private set; }
        private readonly string _captureInputDataFolder;
        private          CaptureType _captureType;
        private          long _writerCounter;
        private          bool _startedLoggingData;
        private          bool _logDataToFile;
        private          StreamWriter   _nmeaWriter;
        private          BinaryWriter   _binaryWriter;
        private          ConcurrentQueue<RawNmeaString> _nmeaQueue = new ConcurrentQueue<RawNmeaString>();
        private ConcurrentQueue<Memory<byte>> _binaryQueue = new ConcurrentQueue<Memory<byte>>();
        private          bool           _loggerBusy;

        public List<HemisphereBinaryMessages> BinaryCaptureMessages = new List<HemisphereBinaryMessages>
        {
            HemisphereBinaryMessages.Bin35,
            HemisphereBinaryMessages.Bin36,
            HemisphereBinaryMessages.Bin65,
            HemisphereBinaryMessages.Bin66,
            HemisphereBinaryMessages.Bin76,
            HemisphereBinaryMessages.Bin93,
            HemisphereBinaryMessages.Bin94,
            HemisphereBinaryMessages.Bin95
        };
        /// <summary>
        /// Only the minutes and seconds fields are shown, so 1 h 2 min 5 s reads as 02:05.
        /// </summary>
        public string CaptureDurationFormatted => CaptureDurationStopwatch.Elapsed.ToString(@"mm\:ss");
        public Stopwatch CaptureDurationStopwatch { get; private set; } = new Stopwatch();

        public bool IsAttemptingToLogData => _logDataToFile;
        public string CaptureInputDataFolder => _captureInputDataFolder;

        private IGnssReceiverHost _receiverHost;
        private IGnssReceiver _receiver;
        
        

        public CaptureDataStream(IGnssReceiverHost receiverHost, string captureInputDataFolder)
        {
            _receiverHost = receiverHost;
            _captureInputDataFolder = captureInputDataFolder;
        }

        public void EnableBinary()
        {
            NotificationHelper.SendUser(this,
                new NotificationArgs("Binary Capture is incomplete", "EnableBinary", Severity.Error, NotificationActionGroup.None));
            var binFile = InitFileStream(CaptureType.Binary);
            _binaryWriter = new BinaryWriter(binFile);
            EnableCommonElementsAndWaitToCheck();
        }

        public void EnableNmea()
        {
            var nmeaFile = InitFileStream(CaptureType.Nmea);
            _nmeaWriter = new StreamWriter(nmeaFile);
            WriteDataFromInput += WriteNmeaDataToLoggingStream;
            EnableCommonElementsAndWaitToCheck();
        }

        /// <summary>
        /// Async void, so callers return before the 3-second check runs, and any exception here is
        /// not seen by the caller.
        /// </summary>
        private async void EnableCommonElementsAndWaitToCheck()
        {
            // Starting at 1 means the first periodic flush happens once 20,000 ms have elapsed.
            _writerCounter = 1;
            _logDataToFile = true;
            CaptureDurationStopwatch.Restart();
            await Task.Delay(3000);
            // Cancels only if the user has not already stopped capture during the delay and no
            // handler has set the started flag.
            if (_logDataToFile && !_startedLoggingData)
            {
                // The returned name is relative to the capture folder, so it is combined with that
                // folder before deleting.
                var toDelete = await DisableDataCapture();

                File.Delete(Path.Combine(_captureInputDataFolder, toDelete));
                NotificationHelper.SendUser(this,
                    new NotificationArgs($"While enabling data capturing, no incoming data in {_captureType} format was detected. Capture has been canceled. Please enable {_captureType} incoming messages and try again",
                        "No Data Found", Severity.Warning, NotificationActionGroup.None));
                CancelCaptureCallback?.Invoke(this, EventArgs.Empty);
            }
        }

        private FileStream InitFileStream(CaptureType captureType)
        {
            _captureType = captureType;
            var extension = captureType == CaptureType.Binary
                ? "bin"
                : "txt";
            // The name is built from the capture type, a timestamp and an extension, for example
            // Nmea_<yyyyMMdd>_<hhmmss>.txt.
            CapturingFileName = $"{captureType}_{DateTime.Now.ToString("yyyyMMdd_hhmmss")}.{extension}";
            return File.OpenWrite(Path.Combine(_captureInputDataFolder, CapturingFileName));
        }

        private void OnDataProcessed(object sender, GnssProcessedDataEventArgs e)
        {
            // Events that arrive after capture is turned off are dropped here, so the handlers
            // never see them.
            if (!_logDataToFile) return;
            WriteDataFromInput?.Invoke(this, e);
        }


        private async void WriteNmeaDataToLoggingStream(object sender, GnssProcessedDataEventArgs e)
        {
            // The flag is set before the IsNmea test, so any event passed on, NMEA or not, counts
            // as data for the 3-second check.
            _startedLoggingData = true;
            if (!e.IsNmea) return;

            e.NmeaEventArgs?.NmeaStrings?.ForEach(x => _nmeaQueue.Enqueue(x));

            // If another call is already draining the queue, this call's items stay queued and
            // that drain writes them.
            if (_loggerBusy) return;
            _loggerBusy = true;


            while (!_nmeaQueue.IsEmpty)
            {
                // Items dequeued after capture is switched off are thrown away rather than
                // written.
                if (_nmeaQueue.TryDequeue(out var textToLog) && _logDataToFile)
                {
                    await _nmeaWriter.WriteLineAsync(textToLog.AsMemory());
                }
            }

            // Integer division gives the number of whole 20 s periods: at 39,999 ms it is 1, below
            // a counter of 2, so no flush; at 40,000 ms it is 2, so it flushes and the counter
            // moves to 3.
            if (_logDataToFile && _nmeaWriter != null && CaptureDurationStopwatch.ElapsedMilliseconds / 20000 >= _writerCounter)
            {
                _writerCounter++;

                await _nmeaWriter.FlushAsync();
            }

            _loggerBusy = false;
        }


        private async void WriteBinaryDataToLoggingStream(object sender, GnssProcessedDataEventArgs e)
        {
            _startedLoggingData = true;
      
            if (e.NmeaEventArgs != null)
            {
                // True when Message is null or does not start with "BIN", so only text lines are
                // queued here, each with CRLF added.
                if (e.Message?.StartsWith("BIN") != true)
                {
                    e.NmeaEventArgs?.NmeaStrings?.ForEach(x => _binaryQueue.Enqueue(StringToByteArray(x + "\r\n")));
                }
            }
            // This returns before draining, so text lines queued above wait for a later call that
            // carries binary data.
            if (e.Data.IsEmpty || e.Data.Length == 0 || e.Message == null) return;
            if (e.Message.StartsWith("BIN"))
            {
                var preamble = StringToByteArray("$BIN");
                var data = e.Data;
                // Each record is the "$BIN" preamble bytes, then the payload, then CRLF bytes, all
                // in one array.
                var dataToLog = preamble.Concat(data.ToArray()).Concat(StringToByteArray("\r\n")).ToArray();
                _binaryQueue.Enqueue(dataToLog);
            }

            if (_loggerBusy) return;
            _loggerBusy = true;

            
            while (!_binaryQueue.IsEmpty)
            {
                if (_binaryQueue.TryDequeue(out var binToLog) && _logDataToFile)
                {
                    _binaryWriter.Write(binToLog.Span);
                }
            }

            // Same 20 s flush schedule as the NMEA path, sharing _writerCounter.
            if (CaptureDurationStopwatch.ElapsedMilliseconds / 20000 >= _writerCounter)
            {
                _writerCounter++;
                await Task.Run(() =>
                {
                    _binaryWriter.Flush();
                });
            }

            _loggerBusy = false;
        }

        private byte[] StringToByteArray(string s)
        {
            // BitConverter turns each char into two bytes in the machine's byte order, so "$BIN"
            // becomes 8 bytes.
            return s.ToCharArray().SelectMany(BitConverter.GetBytes).ToArray();
        }

        public async Task<string> DisableDataCapture()
        {
            // Both handlers are removed, whichever was attached, so no more events reach the
            // writers.
            WriteDataFromInput -= WriteNmeaDataToLoggingStream;
            WriteDataFromInput -= WriteBinaryDataToLoggingStream;

            // Cleared before the awaits, so any drain still running stops writing the items it
            // dequeues.
            _logDataToFile = false;
            if (_nmeaWriter != null)
            {
                await _nmeaWriter.FlushAsync();
                await _nmeaWriter.TryDisposeAsync();
                _nmeaWriter = null;
            }

            _binaryWriter?.Flush();
            await _binaryWriter.TryDisposeAsync();
            _binaryWriter = null;
            _startedLoggingData = false;
            CaptureDurationStopwatch.Stop();
            var toCopy = CapturingFileName;
            // The name is cleared, so the capture's file name is available only from the return
            // value.
            CapturingFileName = null;
            return toCopy;
        }

        public void UpdateReceiver()
        {
            // Unhooks the previous receiver first, so events from a replaced receiver are no
            // longer logged.
            if (_receiver != null)
            {
                _receiver.DataProcessed -= OnDataProcessed;
            }

            _receiver = _receiverHost.Current;

            if (_receiver != null)
            {
                _receiver.DataProcessed += OnDataProcessed;
            }
        }
    }
}
