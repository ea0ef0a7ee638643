/*
 * Models one command sent to a GNSS receiver together with the parsing of the reply it expects.
 * OnSend restarts the send timer and writes the command through the receiver's data provider.
 * TryParse is then fed each batch of incoming data. A supplied handler takes over entirely;
 * otherwise each byte goes through ProcessChar, which by default matches a fixed reply string
 * character by character. Bytes that belong to no reply are collected in the args' UnhandledData,
 * and the args are rewritten so that remainder can be offered again. OnTimeout grants one short
 * grace period before releasing a partly matched reply, and the exception type carries the command
 * that failed.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Text;
using System.Threading.Tasks;
using LorroMex.Logging;

namespace GARRINIX.Devices.Commands
{
    public class ReceiverCommand
    {
        /// <summary>
        /// When set, this delegate replaces the byte-by-byte parsing in TryParse completely, so
        /// ProcessChar and FixedResponse are not consulted.
        /// </summary>
        private readonly Func<ReceiverReplyArgs, ParseResult> _handler;
        /// <summary>
        /// Holds the characters matched so far against FixedResponse; OnTimeout reads the field
        /// rather than the property so an empty list is not created just to be checked.
        /// </summary>
        private List<char> _responseData;
        /// <summary>
        /// Starts at the first byte that TryParse sees accepted, so a reply split over several
        /// batches is timed as one; it is set back to null whenever leftover data is handed on.
        /// </summary>
        private Stopwatch _stopwatch;
        /// <summary>
        /// Holds the args' Elapsed at the moment _stopwatch started, so _timeOffset plus
        /// _stopwatch.Elapsed gives the time since the data was received.
        /// </summary>
        private TimeSpan _timeOffset;
        /// <summary>
        /// Counts the grace periods OnTimeout has granted; only the first timeout that finds
        /// pending data is extended.
        /// </summary>
        private int _timeouts;
        /// <summary>
        /// Measures time since the latest StartTimer call, which OnSend makes just before writing,
        /// and backs Elapsed.
        /// </summary>
        private readonly Stopwatch _timer = new Stopwatch();

        protected internal ReceiverCommand(string commandId, string command,
            Func<ReceiverReplyArgs, ParseResult> handler = null)
        {
            AsciiCommand = command;
            CommandId = commandId;
            _handler = handler;
            // Every command starts with a 1250 ms timeout and expects a reply; callers or derived
            // classes can change both.
            Timeout = TimeSpan.FromMilliseconds(1250);
            HasReply = true;
        }

        /// <summary>
        /// The null handler is cast so the call binds to the handler constructor instead of
        /// recursing into this one; with no handler, ProcessChar matches the fixed reply.
        /// </summary>
        protected internal ReceiverCommand(string commandId, string command, string fixedReply) : this(commandId, command,
            (Func<ReceiverReplyArgs, ParseResult>)null)
        {
            FixedResponse = fixedReply;
        }

        /// <summary>
        /// Passing a null string leaves AsciiCommand empty, so OnSend and ToString fall through to
        /// BinaryCommand; IsBinary is set only when bytes were given.
        /// </summary>
        protected internal ReceiverCommand(string commandId, byte[] command,
            Func<ReceiverReplyArgs, ParseResult> handler = null) : this(commandId, (string)null, handler)
        {
            BinaryCommand = command;
            if (BinaryCommand != null)
            {
                IsBinary = true;
            }
        }

        /// <summary>   Gets the ascii command.</summary>
        ///
        /// <value>
        /// The ascii command.
        /// </value>
        public string AsciiCommand { get; private set; }

        /// <summary>   Gets the binary command.</summary>
        ///
        /// <value>
        /// The binary command.
        /// </value>
        public byte[] BinaryCommand { get; private set; }

        /// <summary>   Gets the command identifier.</summary>
        ///
        /// <value>
        /// The identifier of the command.
        /// </value>
        public string CommandId { get; }

        /// <summary>
        /// Reads zero until StartTimer has been called.
        /// </summary>
        public TimeSpan Elapsed => _timer.Elapsed;

        public bool FailSilently { get; set; }

        /// <summary>   Gets or sets the default response.</summary>
        ///
        /// <value>
        /// The default response.
        /// </value>
        public string FixedResponse { get; protected set; }

        /// <summary>   Gets or sets the has reply.</summary>
        ///
        /// <value>
        /// The has reply.
        /// </value>
        public bool HasReply { get; protected set; }

        public bool IsBinary { get; protected set; }

        public virtual string ResponseString { get; set; }

        /// <summary>   Gets or sets the timeout.</summary>
        ///
        /// <value>
        /// The timeout.
        /// </value>
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// The getter never returns null, because the first read creates the list.
        /// </summary>
        protected List<char> ResponseData
        {
            get { return _responseData ?? (_responseData = new List<char>()); }
            set { _responseData = value; }
        }

        /// <summary>
        ///     Position of the response string
        /// </summary>
        protected int ResponseIndex { get; set; }

        /// <summary>
        ///     Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///     <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Two commands are equal only when they have the same runtime type and the same
            // CommandId; GetHashCode hashes CommandId so it stays consistent with this.
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ReceiverCommand)obj);
        }

        /// <summary>
        ///     Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        ///     A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            return CommandId.GetHashCode();
        }

        /// <summary>   Called when the command times out.</summary>
        ///
        /// <param name="unhandledData">    Information describing the unhandled.</param>
        ///
        /// <returns>   The additional time to wait, or zero.</returns>
        public virtual TimeSpan OnTimeout(ReceiverReplyArgs unhandledData)
        {
            // Only a partly matched reply is acted on. The first time, 150 ms more is granted. On
            // any later timeout, the held characters are logged in hex, moved into UnhandledData
            // as bytes and cleared, and zero is returned, meaning no further wait.
            if (_responseData != null && _responseData.Count > 0)
            {
                if (_timeouts < 1)
                {
                    _timeouts++;
                    return TimeSpan.FromMilliseconds(150);
                }

                unhandledData.Logger.WarnFormatted("{0} released '{1}' as unhandled data after timeout",
                    this, BitConverter.ToString(_responseData.Select(c => (byte)c).ToArray()));

                foreach (char character in _responseData)
                {
                    unhandledData.UnhandledData.Add((byte)character);
                }

                _responseData.Clear();
            }

            return TimeSpan.Zero;
        }

        /// <summary>   Converts this instance to a string.</summary>
        ///
        /// <returns>   A string that represents this instance.</returns>
        public override string ToString()
        {
            // Trimmed ASCII text is shown first, then the id with hex bytes such as "ID-[01-02]",
            // and otherwise the id with the type name.
            if (!string.IsNullOrEmpty(AsciiCommand))
            {
                return AsciiCommand.Trim() ?? "";
            }

            if (BinaryCommand != null)
            {
                return CommandId + "-[" + BitConverter.ToString(BinaryCommand) + "]";
            }

            return CommandId + "-" + GetType().Name;
        }

        /// <summary>   Parses the given response.</summary>
        ///
        /// <param name="args"> The arguments.</param>
        ///
        /// <returns>   A ParseResult.</returns>
        public virtual ParseResult TryParse(ReceiverReplyArgs args)
        {
            // Args already consumed elsewhere are refused without looking at their data.
            if (args.Handled)
            {
                args.Logger?.WarnFormatted("{0} received reply args {1} that were handled previously", this, args);
                return ParseResult.Unhandled;
            }

            if (_handler != null)
            {
                return _handler(args);
            }

            // Args built from text carry no bytes, so each char is copied as one byte into a
            // pooled buffer. The slice matters because the rented block may be longer than the
            // text. The buffer is returned in the finally block.
            Span<byte> dataSpan = args.BinaryData.Span;
            IDisposable disposable = Disposable.Empty;
            if (args.BinaryData.IsEmpty && !string.IsNullOrEmpty(args.AsciiData))
            {
                IMemoryOwner<byte> rentedMemoryBytes = MemoryPool<byte>.Shared.Rent(args.AsciiData.Length);
                disposable = rentedMemoryBytes;
                dataSpan = rentedMemoryBytes.Memory.Span.Slice(0, args.AsciiData.Length);
                for (int i = 0; i < args.AsciiData.Length; i++)
                {
                    dataSpan[i] = (byte)args.AsciiData[i];
                }
            }

            // Each case overwrites result, so after the loop it reflects the last byte; the checks
            // below then adjust it for any leftover bytes.
            ParseResult result = ParseResult.Unhandled;

            try
            {
                foreach (byte b in dataSpan)
                {
                    ParseResult chResult = ProcessChar((char)b, args);
                    switch (chResult)
                    {
                        // A byte that is not part of this reply is passed on as unhandled, and
                        // parsing continues with the next byte.
                        case ParseResult.Unhandled:
                            HandleUnprocessedData((char)b, args);
                            result = chResult;
                            break;

                        case ParseResult.Handled:
                        case ParseResult.PartiallyHandled:
                            // On the first accepted byte, the args' elapsed time is recorded and
                            // the stopwatch is started.
                            if (_stopwatch == null)
                            {
                                _timeOffset = args.Elapsed;
                                _stopwatch = Stopwatch.StartNew();
                            }

                            result = chResult;
                            break;

                        case ParseResult.Complete:
                            result = chResult;
                            break;

                        // ProcessChar reports this when the reply was already complete, so the
                        // current byte follows it and is passed on as unhandled.
                        case ParseResult.CompleteWithRemainder:
                            HandleUnprocessedData((char)b, args);
                            result = chResult;
                            break;

                        // A partial match has broken. The characters matched so far, then the
                        // current byte, are passed on in arrival order, and the result is reported
                        // as Unhandled.
                        case ParseResult.UnhandledWithRemainder:
                        case ParseResult.FailedCommandId:
                            HandleUnprocessedResponseData(args);
                            HandleUnprocessedData((char)b, args);
                            result = ParseResult.Unhandled;
                            break;

                        case ParseResult.Failed:
                            result = chResult;
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
            finally
            {
                disposable?.Dispose();
            }

            // Uses the time since the first accepted byte, or the args' own elapsed time if no
            // byte was accepted.
            TimeSpan finalElapsed = _stopwatch?.Elapsed ?? args.Elapsed;

            // Example with FixedResponse "OK" and data "XOK": 'X' is unhandled, 'O' is handled and
            // 'K' completes. The reply is done but 'X' is left over, so the args are rewritten to
            // hold 'X' and CompleteWithRemainder is returned.
            if (result == ParseResult.Complete && args.UnhandledData.Count > 0)
            {
                args.UpdateToUnhandledData(_timeOffset + finalElapsed);
                _timeOffset = TimeSpan.Zero;
                _stopwatch = null;
                return ParseResult.CompleteWithRemainder;
            }

            // When the reply is complete with nothing left over, the timing state is kept.
            if (result == ParseResult.Complete)
            {
                return result;
            }

            // With leftovers, the args now carry only those bytes, and Handled becomes
            // PartiallyHandled. Example "OKX": 'X' yields CompleteWithRemainder and is returned as
            // is.
            if (args.UnhandledData.Count > 0)
            {
                args.UpdateToUnhandledData(_timeOffset + finalElapsed);
                _timeOffset = TimeSpan.Zero;
                _stopwatch = null;
                return result == ParseResult.Handled ? ParseResult.PartiallyHandled : result;
            }

            return result;
        }

        /// <summary>   Called when send.</summary>
        ///
        /// <param name="receiver">             The receiver.</param>
        /// <param name="originatesAtConfiguration"></param>
        protected internal virtual async Task OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
        {
            // ASCII text is sent in preference to bytes.
            IGnssDataProvider provider = receiver.DataProvider;
            // The timer is restarted before the write, so Elapsed includes the send itself.
            StartTimer();
            if (!string.IsNullOrEmpty(AsciiCommand))
            {
                await provider.SendCommand(AsciiCommand).ConfigureAwait(false);
            }
            else if (BinaryCommand != null)
            {
                await provider.SendCommand(BinaryCommand).ConfigureAwait(false);
            }
            else
            {
                // A command with neither text nor bytes cannot be sent.
                throw new InvalidOperationException("Command was empty");
            }
        }

        protected bool Equals(ReceiverCommand other)
        {
            return CommandId == other.CommandId;
        }

        /// <summary>
        /// Returns zero until a byte has been accepted, and otherwise the same
        /// offset-plus-stopwatch sum that TryParse uses.
        /// </summary>
        protected TimeSpan GetCurrentElapsed()
        {
            return _stopwatch != null ? _timeOffset + _stopwatch.Elapsed : TimeSpan.Zero;
        }

        /// <summary>   Gets response string.</summary>
        ///
        /// <returns>   The response string.</returns>
        protected string GetResponseString()
        {
            var builder = new StringBuilder();
            foreach (char character in ResponseData)
            {
                builder.Append(character);
            }

            return builder.ToString();
        }

        /// <summary>   Handles the unprocessed data.</summary>
        ///
        /// <param name="ch">   The ch.</param>
        /// <param name="args"> The arguments.</param>
        protected virtual void HandleUnprocessedData(char ch, ReceiverReplyArgs args)
        {
            // The default passes the byte on unchanged; overrides may keep or transform it
            // instead.
            args.UnhandledData.Add((byte)ch);
        }

        /// <summary>   Handles the unprocessed response data.</summary>
        ///
        /// <param name="args"> The arguments.</param>
        protected virtual void HandleUnprocessedResponseData(ReceiverReplyArgs args)
        {
            // ResponseIndex is reset as well, so the next byte is matched from the start of
            // FixedResponse.
            if (ResponseData != null && ResponseData.Count > 0)
            {
                foreach (char character in ResponseData)
                {
                    args.UnhandledData.Add((byte)character);
                }

                ResponseData.Clear();
                ResponseIndex = 0;
            }
        }

        /// <summary>   Process the char.</summary>
        ///
        /// <param name="ch">   The character.</param>
        ///
        /// <returns>   A ParseResult.</returns>
        protected virtual ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            // With neither a handler nor a fixed reply, the first byte received completes the
            // command.
            if (string.IsNullOrEmpty(FixedResponse))
            {
                args.Logger?.WarnFormatted("{0} didn't have a command handler or a default response.  Assuming ANY data received completes the command", this);
                return ParseResult.Complete;
            }

            // Example with "OK": 'O' moves the index to 1 and returns Handled; 'K' moves it to 2,
            // which equals the length, and returns Complete.
            if (ResponseIndex < FixedResponse.Length && ch == FixedResponse[ResponseIndex])
            {
                if (ResponseData == null)
                {
                    ResponseData = new List<char>();
                    ResponseIndex = 0;
                }

                ResponseData.Add(ch);
                ResponseIndex++;
                if (ResponseIndex == FixedResponse.Length)
                {
                    return ParseResult.Complete;
                }

                return ParseResult.Handled;
            }

            // The whole fixed reply was already matched, so this byte is a remainder after it.
            if (ResponseData != null && ResponseIndex == FixedResponse.Length)
            {
                return ParseResult.CompleteWithRemainder;
            }

            // A mismatch after a partial match, such as "OX", returns FailedCommandId; TryParse
            // then releases 'O' and 'X' as unhandled.
            if (ResponseData != null && ResponseIndex > 0)
            {
                return ParseResult.FailedCommandId;
            }

            // Nothing is matched and nothing is held, so the byte simply is not part of this
            // reply.
            return ParseResult.Unhandled;
        }

        /// <summary>   Updates the command described by command.</summary>
        ///
        /// <param name="command">  The command.</param>
        protected void UpdateCommand(string command)
        {
            // Takes effect at the next OnSend, which sends non-empty text in preference to bytes.
            AsciiCommand = command;
        }

        protected void UpdateCommand(byte[] binaryData)
        {
            BinaryCommand = binaryData;
        }

        /// <summary>
        /// Called by OnSend; restarting means Elapsed always counts from the latest send.
        /// </summary>
        internal void StartTimer()
        {
            _timer.Restart();
        }
    }

    /// <summary>   A receiver command failed exception.</summary>
    ///
    /// <seealso cref="Exception"/>
    public class ReceiverCommandFailedException : Exception
    {
        /// <summary>
        /// Every constructor stores the failing command in Command.
        /// </summary>
        public ReceiverCommandFailedException(string message, ReceiverCommand command) : base(message)
        {
            Command = command;
        }

        public ReceiverCommandFailedException(ReceiverCommand command)
        {
            Command = command;
        }

        protected ReceiverCommandFailedException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context, ReceiverCommand command) : base(info, context)
        {
            Command = command;
        }

        public ReceiverCommandFailedException(string message, Exception innerException, ReceiverCommand command) : base(
            message, innerException)
        {
            Command = command;
        }

        /// <summary>   Gets the command.</summary>
        ///
        /// <value>
        /// The command.
        /// </value>
        public ReceiverCommand Command { get; }
    }
}
