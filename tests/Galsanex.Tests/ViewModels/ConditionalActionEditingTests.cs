/*
 * Drives EditConditionalActionViewModel for a SetValue action. Choosing the location field must
 * give no value control and an error on the step; choosing the number field must give a
 * NumericConditionalActionControl. The resulting action is kept in a logic field's metadata in a
 * new project. The project is closed and reopened, and a fresh row loaded from the saved action
 * must select the same field option and show the value 25.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Tests.Storage;
using Galsanex.ViewModel.RecordTypeDesign.Conditions;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;

namespace Galsanex.Tests.ViewModels;

/// <summary>
/// The then/otherwise rows of a record type condition: a set-value action gets a value editor that
/// suits its target field, and a saved action opens again with its field and value.
/// </summary>
public class ConditionalActionEditingTests
{
    [Fact]
    public async Task A_set_value_action_edits_a_number_field_and_reopens_from_storage_with_its_value()
    {
        using var temp = new TempProject();
        var wells = new RecordType("Wells", 3, "#00FF00");
        var depth = new Trait("Depth", DataType.Number);
        var location = new Trait("Location", DataType.GeoSpatial);
        // The host gets null as its first argument. The test uses it only as the owner of the step
        // and of the field options.
        var host = new RecordTypeConditionEditorViewModel(null!, NullLogger.Instance, Fake<global::System.IApplication>.Create());
        var step = new EditConditionalActionsStep(host);
        // Both rows receive this same list, so Load can match the saved target to one of these
        // instances.
        var fields = new List<ConditionalFilterOption>
        {
            new(new RecordTypeTrait(wells, depth), wells, "Depth", host),
            new(new RecordTypeTrait(wells, location), wells, "Location", host),
        };

        var row = new EditConditionalActionViewModel(step, fields, NullLogger.Instance);
        // SetValue is chosen before any field, so the value control is picked each time the field
        // changes.
        row.SelectedAction = System.Linq.Enumerable.Single(row.SelectableActions, a => a.Type == ConditionalActionType.SetValue);
        // A location has no value editor for this action.
        row.SelectedTrait = fields[1];
        Assert.Null(row.SelectedActionControl);
        Assert.NotNull(step.ErrorMessage);
        row.SelectedTrait = fields[0];
        Assert.Null(step.ErrorMessage);
        // The cast checks the control type, and then 25 is set as the value the action will carry.
        Assert.IsType<NumericConditionalActionControl>(row.SelectedActionControl).Value = 25;

        // The condition is kept in the metadata of the record type's logic field.
        var action = new ConditionalAction { Type = ConditionalActionType.SetValue, TargetTraitId = depth.Id, Data = row.SelectedActionControl!.GetConditionalActionData() };
        var logic = new Trait("When deep", DataType.Logic);
        var condition = new RecordTypeTrait(wells, logic) { MetaData = new RecordTypeTraitMetaData { ConditionalLogic = new ConditionalActionMetaData { ThenActions = [action] } } };
        // Inserts the record type, the logic trait and the record type trait that joins them, then
        // closes, so the second storage reads only what this one wrote.
        using (var storage = new ProjectStorage(null!, null!, NullLogger.Instance))
        {
            await storage.Create(temp.Info(), temp.User);
            await storage.Insert(wells);
            await storage.Insert(logic);
            await storage.Insert(condition);
            storage.Close();
        }
        using var reopened = new ProjectStorage(null!, null!, NullLogger.Instance);
        await reopened.Open(temp.Info(), temp.User);
        // Reads the action back by the record type trait's id, from its condition metadata.
        var saved = (await reopened.LookupAsync<RecordTypeTrait>(condition.Id))!.MetaData!.ConditionalLogic.ThenActions[0];

        var edited = new EditConditionalActionViewModel(step, fields, NullLogger.Instance);
        edited.Load(saved);
        // Same, not just equal: Load must pick the existing Depth option from the list.
        Assert.Same(fields[0], edited.SelectedTrait);
        Assert.Equal(25, Assert.IsType<NumericConditionalActionControl>(edited.SelectedActionControl).Value);
        // Closed before the using block disposes it, as the first storage was.
        reopened.Close();
    }
}
