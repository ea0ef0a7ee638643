/*
 * Carries the JMASK value, starting at 5, and rebuilds the command text whenever Value changes. A
 * reply's first field is read back into Value, which rewrites the command as well.
 */
using System;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JMaskCommand : HemisphereAsciiCommand
    {
        private int _value;

        public JMaskCommand() : base("JMASK", "$JMASK,5\r\n")
        {
            _value = 5;
            FixedResponse = "$>\r\n";
        }

        public int Value
        {
            get => _value;
            set
            {
                _value = value;
                // With the CommandId JMASK, setting 10 makes the command "$JMASK,10\r\n".
                UpdateCommand("$" + CommandId + "," + _value  + "\r\n");
            }
        }

        public JMaskCommand WithValue(int value)
        {
            Value = value;
            return this;
        }

        protected override bool OnFieldParsed(string fieldData, 
            int fieldIndex, 
            ILogger logger)
        {
            if (fieldIndex == 0)
            {
                // Convert.ToInt32 throws on non-numeric text instead of returning false.
                Value = Convert.ToInt32(fieldData);
                return true;
            }

            return false;
        }
    }
}
