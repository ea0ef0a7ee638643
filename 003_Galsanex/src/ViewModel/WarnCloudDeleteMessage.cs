using System.Collections.Generic;

namespace Galsanex.Messaging
{
    /// <summary>
    /// Asks the user before records are deleted for good (also from the cloud). After it was
    /// shown, <see cref="NoDelete"/> tells whether the user declined.
    /// </summary>
    public class WarnCloudDeleteMessage
    {
        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>One line for each record type and the number of its records that go.</summary>
        public IReadOnlyList<string> DestroyedRecords { get; set; }

        /// <summary>True when the user did not confirm the deletion.</summary>
        public bool NoDelete { get; set; } = true;
    }
}
