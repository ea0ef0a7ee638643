/*
 * Checks that two callbacks throttled with the same delay and id collapse into one run of the
 * later callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Galsanex.Tests.Core;

public class AsyncThrottleTests
{
    [Fact]
    public async Task The_latest_callback_of_a_throttled_burst_is_the_one_that_runs()
    {
        var id = Guid.NewGuid();
        var ran = new List<string>();
        Func<Task> first = () => { ran.Add("first"); return Task.CompletedTask; };
        Func<Task> second = () => { ran.Add("second"); return Task.CompletedTask; };

        var pending = first.ThrottleInvoke(50, id);
        await second.ThrottleInvoke(50, id);
        // This is awaited too, so a late run of the superseded first callback would still show up
        // in ran.
        await pending;

        Assert.Equal(new[] { "second" }, ran);
    }
}
