/*
 * Opens RecurranceRulesViewModel over a DateTimeTraitDataEditor bound to a record. The first test
 * commits a weekly rule, every two weeks for three occurrences, and reads it back through a fresh
 * view model on the same record. The second sets the count before the start date and checks that
 * the end date is worked out once the start arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Ical.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// The repeat settings of a date field are written into the record being edited and read back
    /// when the record is edited again.
    /// </summary>
    public class RecurrenceRulesTests
    {
        /// <summary>
        /// Both Open calls use this one trait, so the reopened view model looks at the same field
        /// the first one wrote.
        /// </summary>
        private static readonly Trait Visit = new("Visit", DataType.DateTime);

        /// <summary>
        /// Each call builds a new host and editor over the given record. Anything read back must
        /// therefore have been written into the record itself.
        /// </summary>
        private static RecurranceRulesViewModel Open(MutableRecord record, DateTimeOffset? start)
        {
            var host = Fake<IRecordValueEditor>.Create(new Dictionary<string, object>
            {
                [nameof(IRecordValueEditor.Record)] = record,
                [nameof(IRecordValueEditor.RecordTypeTrait)] = new RecordTypeTrait(record.RecordType, Visit),
                [nameof(IRecordValueEditor.Trait)] = Visit,
                [nameof(IRecordValueEditor.Logger)] = NullLogger.Instance,
                [nameof(IRecordValueEditor.App)] = Fake<global::System.IApplication>.Create(new Dictionary<string, object> { ["Platform"] = global::Mvvm.Core.ApplicationPlatform.Wpf }),
            });
            // The start value is set on the editor before the view model is built from it.
            var editor = new DateTimeTraitDataEditor(host, new MutableDateTimeTraitData(Visit)) { Value = start };
            return new RecurranceRulesViewModel(editor);
        }

        [Fact]
        public void A_fortnightly_repeat_of_three_visits_is_saved_with_the_record_and_reopened()
        {
            var record = new MutableRecord("Well 7", new RecordType("Wells", 3, "#00FF00"));
            var start = new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero);
            var rules = Open(record, start);
            // A new record with no saved rule opens with no repeat selected.
            Assert.Equal(RecurrenceFrequency.None, rules.SelectedFrequency!.FrequencyOption);

            rules.SelectedFrequency = rules.FrequencyOptions.Single(f => f.FrequencyOption == FrequencyType.Weekly);
            rules.SelectedFrequency.IntervalOptions.Single(i => i.Interval == 2).IsSelected = true;
            rules.OccurrenceCount = 3;
            // Three fortnightly visits from 1 March fall on 1, 15 and 29 March. The end is the
            // start plus (3 − 1) × 14 = 28 days.
            Assert.Equal(start.DateTime.AddDays(28), rules.EndDate);
            // Writes the rule into the record; the reopened view model has nothing else to read it
            // from.
            rules.CommitSaveData();

            var reopened = Open(record, start);
            Assert.Equal(FrequencyType.Weekly, reopened.SelectedFrequency!.FrequencyOption);
            Assert.Equal(2, reopened.SelectedInterval!.Interval);
            Assert.Equal(start.DateTime.AddDays(28), reopened.EndDate);
            Assert.Equal(3, reopened.OccurrenceCount);
        }

        [Fact]
        public void A_count_picked_before_the_start_is_set_gives_the_end_date_once_the_start_is_set()
        {
            var record = new MutableRecord("Well 8", new RecordType("Wells", 3, "#00FF00"));
            var rules = Open(record, null);
            rules.SelectedFrequency = rules.FrequencyOptions.Single(f => f.FrequencyOption == FrequencyType.Weekly);
            rules.SelectedFrequency.IntervalOptions.Single(i => i.Interval == 2).IsSelected = true;
            rules.OccurrenceCount = 3;

            var start = new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero);
            // Setting the start through the editor afterwards must produce the end date and keep
            // the count at 3.
            rules.TraitDataEditor.Value = start;

            Assert.Equal(start.DateTime.AddDays(28), rules.EndDate);
            Assert.Equal(3, rules.OccurrenceCount);
        }
    }
}
