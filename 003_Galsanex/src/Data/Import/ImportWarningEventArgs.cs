/*
 * Carries one warning message as the event data raised during an import.
 */
using System;

namespace Galsanex.Data.Import
{
    public class ImportWarningEventArgs : EventArgs
    {
        public ImportWarningEventArgs(string warning)
        {
            Warning = warning;
        }

        public string Warning { get; }
    }
}
