using System;
using Galsanex.ViewModel;
using Ical.Net;
using Xunit;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// The recurrence picker of a date field counts and lists the repeats a record gets.
    /// </summary>
    public class RecurrenceTests
    {
        [Fact]
        public void OccurrenceCount_CountsTheStartAndWholeIntervals()
        {
            var start = new DateTime(2024, 3, 1, 9, 0, 0);

            // Every 2 days over 7 days: 3.5 intervals, truncated, plus the start.
            Assert.Equal(4, new RecurranceIntervalOption(FrequencyType.Daily, 2).GetOccurrenceCount(start, start.AddDays(7)));
            // Daily repeats compare dates only, hourly ones full times.
            Assert.Equal(2, new RecurranceIntervalOption(FrequencyType.Daily, 1).GetOccurrenceCount(start, start.AddHours(16)));
            Assert.Equal(17, new RecurranceIntervalOption(FrequencyType.Hourly, 1).GetOccurrenceCount(start, start.AddHours(16)));
            // An end before the start counts the start only; no repeat counts nothing.
            Assert.Equal(1, new RecurranceIntervalOption(FrequencyType.Weekly, 1).GetOccurrenceCount(start, start.AddDays(-3)));
            Assert.Equal(0, new RecurranceIntervalOption(RecurrenceFrequency.None, 1).GetOccurrenceCount(start, start.AddDays(30)));
        }

        [Fact]
        public void RepeatDatesAndEndDate_FollowTheInterval()
        {
            var start = new DateTime(2024, 1, 31);

            var monthly = new RecurranceIntervalOption(FrequencyType.Monthly, 1).GetRepeatDates(start, new DateTime(2024, 4, 29));
            // Calendar months from the start: Feb 29 (clipped), Mar 31; Apr 30 is past the end.
            Assert.Equal(new[] { new DateTime(2024, 2, 29), new DateTime(2024, 3, 31) }, monthly);

            Assert.Equal(start.AddDays(28), new RecurranceIntervalOption(FrequencyType.Weekly, 2).GetEndDate(start, 3));
            Assert.Null(new RecurranceIntervalOption(RecurrenceFrequency.None, 1).GetEndDate(start, 3));
        }
    }
}
