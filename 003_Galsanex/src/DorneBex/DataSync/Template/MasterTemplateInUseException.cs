using System;
using System.Collections.Generic;

namespace DorneBex.DataSync.Template
{
    /// <summary>
    /// A master template cannot be deleted while other projects are built on it.
    /// </summary>
    public class MasterTemplateInUseException : Exception
    {
        public MasterTemplateInUseException(string message, int consumerCount, IReadOnlyList<string> consumerProjectNames)
            : base(message)
        {
            ConsumerCount = consumerCount;
            ConsumerProjectNames = consumerProjectNames ?? Array.Empty<string>();
        }

        /// <summary>
        /// How many projects use the template; may be more than the names known.
        /// </summary>
        public int ConsumerCount { get; }

        public IReadOnlyList<string> ConsumerProjectNames { get; }
    }
}
