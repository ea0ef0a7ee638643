namespace Galsanex.Subscription
{
    /// <summary>
    /// Retry and circuit-breaker settings of a licensing request.
    /// </summary>
    public class PollyRetryPolicyOptions
    {
        public int NumberOfRetries { get; set; }

        public int RetryIntervalInMilliseconds { get; set; }

        public int ExceptionsAllowedBeforeBreaking { get; set; }

        public int DurationOfBreakInSeconds { get; set; }
    }
}
