/*
 * Sends JSAVE and checks the receiver's two-line confirmation, character by character, against one
 * expected text: " Saving Configuration. Please Wait..." CR LF, then "$> Save Complete" CR LF. A
 * private state machine moves None, Acknowledgement, PreSave, Saving, Complete. _currentChIndex
 * marks the next expected character and ResponseData holds what has matched. The base parser runs
 * only in the None state. The 10-second timeout and the OnTimeout override let a slow save finish
 * once the first line has been seen.
 */
using GARRINIX.Devices.Commands;
using System;

namespace GARRINIX.Devices.Hemisphere
{
    public class JSaveCommand : HemisphereAsciiCommand
    {
        /// <summary>
        /// Index of the space just before "Save Complete" in the expected text. The first line plus
        /// CR LF fills positions 0 to 38, and "$" and "&gt;" take 39 and 40.
        /// </summary>
        private const int PreSaveStartIndex = 41;
        private readonly char[] _expectedResponse;
        /// <summary>
        /// Position of the next character to match. It is reset to 0 when Acknowledgement fails and
        /// to PreSaveStartIndex on later mismatches.
        /// </summary>
        private int _currentChIndex;
        private JSaveState _saveState;
        public JSaveCommand()
            : base("JSAVE", "$JSAVE\r\n")
        {
            _expectedResponse = " Saving Configuration. Please Wait...\r\n$> Save Complete\r\n".ToCharArray();
            _currentChIndex = 0;

            Timeout = TimeSpan.FromSeconds(10);
            _saveState = JSaveState.None;
        }

        internal JSaveCommand(string commandId, string command)
            : base(commandId, command)
        {
            _expectedResponse = " Saving Configuration. Please Wait...\r\n$> Save Complete\r\n".ToCharArray();

            Timeout = TimeSpan.FromSeconds(10);
            _saveState = JSaveState.None;
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            ParseResult result = ParseResult.Unhandled;

            switch (_saveState)
            {
                case JSaveState.None:
                    result = base.ProcessChar(ch, args);
                    // The acknowledgement starts only when the base parser rejects the character
                    // as a command id and the character equals the expected one, normally the
                    // leading space at index 0.
                    if (result == ParseResult.FailedCommandId && ch == _expectedResponse[_currentChIndex])
                    {
                        _saveState = JSaveState.Acknowledgement;
                        ResponseData.Add(ch);
                        _currentChIndex++;
                        State = ParseState.Indeterminant;
                        result = ParseResult.Handled;

                        args.Logger.Debug("JSave state transition from None to Acknowledgement");
                    }
                    break;

                case JSaveState.Acknowledgement:
                    if (ch == _expectedResponse[_currentChIndex])
                    {
                        _currentChIndex++;
                        ResponseData.Add(ch);
                        State = ParseState.Indeterminant;
                        result = ParseResult.Handled;

                        // The first line ends at its LF. Clearing ResponseData here means later
                        // Contains checks see only the "$> Save Complete" part, while the index
                        // carries on from 39.
                        if (ch == '\n' && GetResponseString().Contains("Saving Configuration. Please Wait..."))
                        {
                            ResponseData.Clear();
                            _saveState = JSaveState.PreSave;

                            args.Logger.Debug("JSave state transition from Acknowledgement to PreSave");
                        }
                    }
                    else
                    {
                        // A mismatch drops all progress and hands the character back as remainder
                        // for other handlers.
                        _currentChIndex = 0;
                        State = ParseState.None;
                        _saveState = JSaveState.None;
                        result = ParseResult.UnhandledWithRemainder;
                    }
                    break;

                case JSaveState.PreSave:
                    if (ch == _expectedResponse[_currentChIndex])
                    {
                        _currentChIndex++;
                        ResponseData.Add(ch);
                        result = ParseResult.Handled;

                        // Reaching the "e" of "Save" with " Save" buffered, as after "$> Save",
                        // moves to the Saving state.
                        if (ch == 'e' && GetResponseString().Contains(" Save"))
                        {
                            _saveState = JSaveState.Saving;

                            args.Logger.Debug("JSave state transition from PreSave to Saving");
                        }
                    }
                    else
                    {
                        // On unrelated text while waiting, matching resumes at the space before
                        // "Save", so an interleaved line does not abandon the wait. The character
                        // is returned as remainder.
                        _currentChIndex = PreSaveStartIndex;
                        result = ParseResult.UnhandledWithRemainder;
                    }
                    break;

                case JSaveState.Saving:
                    if (ch == _expectedResponse[_currentChIndex])
                    {
                        _currentChIndex++;
                        ResponseData.Add(ch);

                        // Complete is reported only at the final LF once "Save Complete" is
                        // buffered; matched characters before that leave the result as Unhandled.
                        if (ch == '\n' && GetResponseString().Contains("Save Complete"))
                        {
                            _saveState = JSaveState.Complete;
                            result = ParseResult.Complete;

                            args.Logger.Debug("JSave state transition from Saving to Complete");
                        }
                    }
                    else
                    {
                        _currentChIndex = PreSaveStartIndex;
                        args.Logger.Warn("JSave received ' Save', but was not 'Save Complete'. going back to preSave State.");
                        _saveState = JSaveState.PreSave;
                        result = ParseResult.UnhandledWithRemainder;
                    }
                    break;

                case JSaveState.Complete:
                    // After completion every further character is passed back as remainder.
                    result = ParseResult.CompleteWithRemainder;
                    break;

                default:
                    break;
            }

            return result;
        }


        protected override bool OnFieldParsed(string fieldData, int fieldIndex, LorroMex.Logging.ILogger logger) => true;

        private enum JSaveState
        {

            None,

            Acknowledgement,

            PreSave,

            Saving,

            Complete
        }

        public override TimeSpan OnTimeout(ReceiverReplyArgs unhandledData)
        {
            // A timeout before the first line has matched resets the parser. In PreSave or Saving
            // the progress is kept so a slow save can still complete.
            if(_saveState != JSaveState.Saving && _saveState != JSaveState.PreSave)
            {
                _saveState = JSaveState.None;
                State = ParseState.None;
                _currentChIndex = 0;
            }
            return base.OnTimeout(unhandledData);
        }
    }


}
