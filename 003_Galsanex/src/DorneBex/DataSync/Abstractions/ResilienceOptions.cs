namespace DorneBex.DataSync.Abstractions.Services.Cloud
{
    /// <summary>
    /// Retry and circuit-breaker settings of a cloud request.
    /// </summary>
    public class ResilienceOptions
    {
        public int NumberOfRetries { get; set; }

        public int RetryIntervalInMilliseconds { get; set; }

        public int ExceptionsAllowedBeforeBreaking { get; set; }

        public int DurationOfBreakInSeconds { get; set; }
    }
}
