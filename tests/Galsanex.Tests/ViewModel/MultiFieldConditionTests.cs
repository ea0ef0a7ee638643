/*
 * Builds a record editor with three number fields that already hold values, then a logic field
 * whose condition joins two equality filters with And, and creates the condition executor over
 * them. Depth matches but Count does not. The executor must therefore report the condition as
 * unmet and leave the Hide target shown. If it decided after reading only the first field, it
 * would hide Notes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.ViewModel;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// A form condition over several fields that already hold values decides only once
    /// every field has been read.
    /// </summary>
    public class MultiFieldConditionTests
    {
        [Fact]
        public async Task A_condition_met_by_the_first_field_only_does_not_run_its_then_actions()
        {
            var wells = new RecordType("Wells", 3, "#00FF00");
            var depth = new RecordTypeTrait(wells, new Trait("Depth", DataType.Number));
            var count = new RecordTypeTrait(wells, new Trait("Count", DataType.Number));
            var notes = new RecordTypeTrait(wells, new Trait("Notes", DataType.Number));
            var record = new MutableRecord("Well 7", wells);
            // This collection is filled below before the executor is created, so every field
            // already holds a value when the condition is first looked at.
            var fields = new ObservableCollection<RecordValueEditor>();
            var editor = Fake<IRecordEditor>.Create(new()
            {
                ["Loaded"] = true,
                ["RecordTraits"] = fields,
                ["Logger"] = NullLogger.Instance,
                ["App"] = Fake<global::System.IApplication>.Create(),
            });
            var settings = Fake<IAppSettings>.Create();
            // Depth 1, Count 2 and Notes 0. Each editor is loaded with its value and given the
            // same value as display text, so the fields appear already filled.
            foreach (var (field, value) in new[] { (depth, 1L), (count, 2L), (notes, 0L) })
            {
                var valueEditor = new RecordValueEditor(field, record, null!, settings, NullLogger.Instance, editor);
                await valueEditor.Load(new NumberTraitData(field.Trait, null, value));
                valueEditor.TraitData.DisplayValue = value.ToString();
                fields.Add(valueEditor);
            }

            // Depth is 1 and Count is 3 hides Notes; Count is 2, so Notes stays shown.
            var logic = new RecordTypeTrait(wells, new Trait("When", DataType.Logic))
            {
                MetaData = new RecordTypeTraitMetaData
                {
                    ConditionalLogic = new ConditionalActionMetaData
                    {
                        ConditionFilters =
                        [
                            new TraitFilter(depth.Trait.Id, 1) { Comparison = Comparison.Equal, ChainLogic = LogicOperator.And },
                            new TraitFilter(count.Trait.Id, 3) { Comparison = Comparison.Equal },
                        ],
                        ThenActions = [new ConditionalAction { Type = ConditionalActionType.Hide, TargetTraitId = notes.Trait.Id }],
                    }
                }
            };

            // No field changes after construction, so the assertions see the state the executor
            // reaches from the values already loaded.
            using var executor = new EditorConditionalLogicExecutor(editor, logic);

            // Depth equals 1 holds, but Count is 2, not 3, so the And chain is false.
            Assert.False(executor.ConditionsRequirementMet);
            // fields[2] is Notes. It stays visible because the Hide action did not run.
            Assert.True(fields[2].IsShowing);
        }
    }
}
