namespace GARRINIX.Positioning
{
    /// <summary>
    /// Indicates if a location should be accepted or rejected, optionally with a rationale as to why an entry was rejected.
    /// </summary>
    public class GnssPositionFilterResult
    {
        /// <summary>
        /// Acceptance shares one instance that never has a rationale.
        /// </summary>
        private static readonly GnssPositionFilterResult AcceptedResult = new GnssPositionFilterResult(false);

        /// <summary>
        /// Private, so Accepted and Reject are the only ways to get an instance.
        /// </summary>
        private GnssPositionFilterResult(bool reject, string rejectionRationale = null)
        {
            Rejected = reject;
            RejectionRationale = rejectionRationale;
        }

        /// <summary>
        /// Gets a static value that can be returned to accept a location.
        /// </summary>
        public static readonly GnssPositionFilterResult Accepted = AcceptedResult;

        /// <summary>
        /// Returns a <see cref="GnssPositionFilterResult"/> that rejects a position optionally specifying rationale.
        /// </summary>
        /// <param name="rationale">A description of why the position was rejected.</param>
        /// <returns></returns>
        public static GnssPositionFilterResult Reject(string rationale = null)
        {
            // Returns a new instance on every call. The rationale may be null.
            return new GnssPositionFilterResult(true, rationale);
        }

        /// <summary>
        /// Gets the rationale associated with why this location was rejected.
        /// </summary>
        public string RejectionRationale { get; }

        /// <summary>
        /// True if results were rejected, false otherwise.
        /// </summary>
        public bool Rejected { get; }
    }
}
