using DorneBex.DataSync.CloudSync;
using Xunit;

namespace Galsanex.Tests.SyncService;

public class SyncAuthCircuitBreakerTests
{
    [Fact]
    public void Breaker_opens_on_the_third_failure_in_a_row_and_a_reset_closes_it_and_clears_the_count()
    {
        var breaker = new SyncAuthCircuitBreaker();

        breaker.RecordFailure();
        breaker.RecordFailure();
        Assert.False(breaker.IsOpen);

        breaker.RecordFailure();
        Assert.True(breaker.IsOpen);

        breaker.Reset();
        Assert.False(breaker.IsOpen);

        // The count starts again after a reset: two new failures do not reopen it.
        breaker.RecordFailure();
        breaker.RecordFailure();
        Assert.False(breaker.IsOpen);
    }
}
