using System;
using System.Text;
using System.Threading.Tasks;
using GARRINIX.Devices.Commands;
using LorroMex.Logging;
using GARRINIX.Devices.Hemisphere;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// Parses a text reply one character at a time and hands each comma-separated field to the
    /// subclass; the reply is only accepted after the command ID and its comma match.
    /// </summary>
    public abstract class HemisphereAsciiCommand : ReceiverCommand
    {
        private readonly char[] _commandIdCharacters;

        private int _commandIdCharIndex;

        private StringBuilder _fieldData;

        private int _fieldIndex;

        protected internal enum ParseState
        {
            None = 0,

            // Loking for the $ or > that signals the start of the reply
            Indeterminant,

            // a command ID is coming up
            CommandId,

            // In the middle of the data
            Fields,

            // Potentially the end of the reply
            CarriageReturn,

            // This could be any result, but it is the result needed to be complete.
            Complete,

            // This could be any result, but with one or more characters left at the end.
            CompleteWithRemainder,

            // This is any reply that is well formed, but needs to be removed because of an unexpected protocol error
            Failed,

            // This is a reply ID that didn't match the ReceiverComamnd. Ignore until complete, but have Failed value
            FailedCommandId,

            // This is an unknown response that we are going to respond back with a Unknown response to device
            FailedUnknown,

            // This is an unknown response that we need to parse until the end and respond back to device
            Unknown,

            // All characters returned here are not meant for this command, wrap them up however long it takes
            Unhandled,

            // We have reached a complete condition and some other subsequent characters should not be considered for this instance
            UnhandledWithRemainder
        }

        protected internal ParseState State { get; protected set; }

        protected internal HemisphereAsciiCommand(string commandId, string command)
            : base(commandId, command, (Func<ReceiverReplyArgs, ParseResult>)null)
        {
            // The trailing comma stops a longer ID that starts with this one from matching.
            _commandIdCharacters = (commandId + ",").ToCharArray();
        }

        protected internal HemisphereAsciiCommand(string commandId, string command, string fixedReply)
            : base(commandId, command, fixedReply)
        {
            _commandIdCharacters = (commandId + ",").ToCharArray();
        }

        protected internal HemisphereAsciiCommand(string commandId, byte[] command)
            : base(commandId, command, (Func<ReceiverReplyArgs, ParseResult>)null)
        {
            _commandIdCharacters = (commandId + ",").ToCharArray();
        }

        protected void ResetFieldIndex()
        {
            _fieldIndex = 0;
        }

        /// <summary>
        /// A command instance sent again (the cached subscription query is) parses its new reply
        /// from the start.
        /// </summary>
        protected internal override Task OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
        {
            State = ParseState.None;
            ResetFieldIndex();
            ResponseData.Clear();
            ResponseIndex = 0;
            return base.OnSend(receiver, originatesAtConfiguration);
        }

        /// <summary>
        /// Return false to reject the reply; fieldIndex counts from 0 and goes up by one for each
        /// accepted field.
        /// </summary>
        protected abstract bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger);

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            if (!String.IsNullOrEmpty(FixedResponse))
            {
                // if we are a fixed response, just look for the exact string
                return base.ProcessChar(ch, args);
            }

            switch (State)
            {
                // no data reply yet, check $, and skip all else
                case ParseState.None:
                case ParseState.Indeterminant:
                case ParseState.FailedCommandId:
                case ParseState.Unhandled:
                case ParseState.UnhandledWithRemainder:
                    // The '>' only counts right after a '$', so "$>" starts the ID match, and a
                    // new '$' throws away anything half-gathered.
                    if (ch == '$' || ch == '>' && ResponseData.Count == 1)
                    {
                        if (ch == '$') ResponseData.Clear();

                        State = ParseState.Indeterminant;
                        ResponseData.Add(ch);

                        if (ch == '>')
                        {
                            _commandIdCharIndex = 0;
                            State = ParseState.CommandId;
                        }

                        return ParseResult.Handled;
                    }

                    // A stray newline keeps the current state, so the gap between replies is not
                    // counted as a leftover.
                    if (ch == '\n') break;

                    // We were unhandled, but felt we need to pass down this character
                    State = ResponseData.Count > 0
                        ? ParseState.UnhandledWithRemainder
                        : ParseState.Unhandled;
                    break;

                // We will look for our command ID from here and throw out anything else that matches.
                case ParseState.CommandId:

                    if (_commandIdCharIndex < _commandIdCharacters.Length
                        && ch == _commandIdCharacters[_commandIdCharIndex])
                    {
                        ResponseData.Add(ch);
                        _commandIdCharIndex++;

                        // Have we found our sentence id?
                        if (_commandIdCharIndex == _commandIdCharacters.Length)
                        {
                            // Sentence.Id confirmed. Increment to fields phase
                            State = ParseState.Fields;
                        }

                        return ParseResult.Handled;
                    }

                    //if the command is unknown, we don't want to keep this command but need to pass it back to the receiver
                    if (ResponseData.Count >= 2 && ResponseData[0] == '$' && ResponseData[1] == '>' && ch == 'U')
                    {
                        ResponseData.Add(ch);
                        State = ParseState.Unknown;
                        return ParseResult.Handled;
                    }

                    // The sentence doesn't match, declare the sentence bad
                    State = ch == '\r'
                        ? ParseState.Indeterminant
                        : ParseState.FailedCommandId;
                    break;

                // We are now looking at the fields of a given command. May only be one field (shhhhhh!)
                case ParseState.Fields:

                    // Build the response data, cause we might need this for the future.
                    ResponseData.Add(ch);

                    string fieldData;
                    // Comma, '\r' and '\n' all end a field, so the last field is handed over at
                    // the line end.
                    if (GatherFieldInfo(ch, out fieldData))
                    {
                        var result = OnFieldParsed(fieldData, _fieldIndex, args.Logger);

                        if (!result)
                        {
                            // Failed command. Abort by going back to No Sentence mode
                            State = ParseState.Failed;
                            break;
                        }

                        // SUCCESS - Move on to the next field
                        _fieldIndex++;

                        // look to see if this was the last field
                        if (ch == '\r' || ch == '\n')
                        {
                            // "\r\n" goes through CarriageReturn to Complete; a bare '\n'
                            // completes at once.
                            State = ch == '\n'
                                ? ParseState.Complete      // See if we need to move to end of command
                                : ParseState.CarriageReturn;    // See if to see if we reach end of sentence
                        }

                        return ParseResult.Handled;
                    }
                    break;
                case ParseState.CarriageReturn:
                    // Anything other than '\n' after '\r' drops back to None without clearing
                    // ResponseData.
                    State = ch == '\n'
                        ? ParseState.Complete
                        : ParseState.None;
                    break;

                // END CONDITIONS, we are done...
                case ParseState.Complete:
                case ParseState.CompleteWithRemainder:
                    // Every character after completion belongs to the next reply and is reported
                    // as a remainder.
                    State = ParseState.CompleteWithRemainder;
                    break;

                case ParseState.FailedUnknown:
                    ResponseData.Add(ch);
                    //use the new line character to know when to stop parsing
                    if (ch == '\n')
                    {
                        ResponseData.Clear();
                        State = ParseState.Failed;
                    }
                    break;

                case ParseState.Unknown:
                    //use a comma to know when the unknown command has ended
                    if (ch == ',')
                    {
                        // The unknown reply is only kept, and later cleared as Failed, if its text
                        // so far names this command.
                        string responseString = GetResponseString();
                        //if this contains the CommandId, we know we want to parse the result of this command
                        //otherwise keep spinning until we get a newline after a comma
                        if (responseString.Contains(CommandId))
                        {
                            //add the comma so it is removed in the response data
                            ResponseData.Add(ch);
                            //change state so we will keep parsing until we have an end event
                            State = ParseState.FailedUnknown;
                        }
                        else
                        {
                            State = ParseState.UnhandledWithRemainder;
                        }
                    }
                    else
                    {
                        ResponseData.Add(ch);
                    }

                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // This maps the internal state onto the result the caller sees, so a state left
            // unlisted reads as Unhandled.
            switch (State)
            {
                case ParseState.Indeterminant:
                case ParseState.CommandId:
                case ParseState.Fields:
                case ParseState.CarriageReturn:
                case ParseState.FailedUnknown:
                case ParseState.Unknown:
                    return ParseResult.Handled;

                case ParseState.Complete:
                    return ParseResult.Complete;

                case ParseState.CompleteWithRemainder:
                    return ParseResult.CompleteWithRemainder;

                case ParseState.Failed:
                    return ParseResult.Failed;

                case ParseState.FailedCommandId:
                    return ParseResult.FailedCommandId;

                case ParseState.UnhandledWithRemainder:
                    return ParseResult.UnhandledWithRemainder;

                case ParseState.None:
                case ParseState.Unhandled:
                    return ParseResult.Unhandled;

                default:
                    return ParseResult.Unhandled;
            }
        }

        private bool GatherFieldInfo(char ch, out string result)
        {
            if (_fieldData == null)
            {
                _fieldData = new StringBuilder();
            }

            // The terminator is never added to the field text; fields with nothing between commas
            // come through as empty strings.
            if (ch == ',' || ch == '\r' || ch == '\n')
            {
                result = _fieldData.ToString();
                _fieldData.Clear();
                return true;
            }

            _fieldData.Append(ch);
            result = null;
            return false;
        }
    }
}
