/*
 * Builds the view model for one form-condition trait from its conditional-logic metadata. Each
 * condition filter is wrapped, and the then/else actions become action view models. Style actions
 * get a loaded style editor, and script actions need no target. Every other action is bound to the
 * trait it targets and dropped if no such trait exists.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

public class RecordTypeConditionItemViewModel : IRecordTypeConditionHost
{
	public RecordTypeConditionItemViewModel(RecordTypeTraitItemViewModel conditionRecordTypeTrait)
	{
		ConditionRecordTypeTrait = conditionRecordTypeTrait;

		// Only traits flagged as form conditions carry this logic, so any other trait throws
		// before any metadata is read.
		if (!ConditionRecordTypeTrait.IsFormCondition)
			throw new InvalidOperationException("RecordType Trait must be a recordType condition");

		// Missing metadata becomes an empty ConditionalActionMetaData, so the reads below see
		// defaults instead of null.
		FormConditionMetaData = ConditionRecordTypeTrait.RecordTypeTrait.MetaData?.ConditionalLogic ?? new ConditionalActionMetaData();
		// Each filter view model gets the whole filter array besides its own filter; Conditions
		// stays null when there are no filters.
		Conditions = FormConditionMetaData.ConditionFilters?.Select(f => new AppliedConditionFilterViewModel(ConditionRecordTypeTrait.RecordTypeTrait, f, FormConditionMetaData.ConditionFilters)).ToList();

		// ThenActions is built for any non-null array, even an empty one, while ElseActions stays
		// null unless at least one else action exists.
		if (FormConditionMetaData.ThenActions != null)
			ThenActions = ToViewModels(FormConditionMetaData.ThenActions);

		if (FormConditionMetaData.ElseActions != null && FormConditionMetaData.ElseActions.Length > 0)
			ElseActions = ToViewModels(FormConditionMetaData.ElseActions);
	}

	public RecordTypeTraitItemViewModel ConditionRecordTypeTrait { get; }
	public IList<AppliedConditionFilterViewModel> Conditions { get; }
	public IList<ConditionalActionViewModel> ThenActions { get; }
	public IList<ConditionalActionViewModel> ElseActions { get; }

	public ConditionalActionMetaData FormConditionMetaData { get; set; }
	public RecordType RecordType => ConditionRecordTypeTrait.Parent.RecordType;

	private IList<ConditionalActionViewModel> ToViewModels(IEnumerable<ConditionalAction> actions)
	{
		if (actions == null) return null;

		// Actions whose target cannot be found come back null and are removed here, so the list
		// can be shorter than the metadata array.
		return actions.Select(a => ToViewModel(a, this)).Where(f => f != null).ToList();
	}

	private static ConditionalActionViewModel ToViewModel(ConditionalAction a, RecordTypeConditionItemViewModel item)
	{
		var _log = item.ConditionRecordTypeTrait.Logger;
		var templateStorage = item.ConditionRecordTypeTrait.Storage;
		var app = item.ConditionRecordTypeTrait.Parent.App;
		var recordTypeTraits = item.ConditionRecordTypeTrait.Parent.AllRecordTypeTraits;

		// A style action targets no trait, so no filter option is made; the style editor is loaded
		// with the style properties of every trait of the parent plus this action's own style
		// metadata.
		if (a.Type == ConditionalActionType.Style)
		{
			var styleConfigurationControl = new ConditionalStyleConfigurationControl(templateStorage, _log, app.GetAnalytics());
			var styleMetaData = EditConditionalActionViewModel.ExtractStyleMetaData(a, _log);
			var styleProperties = EditStyleViewModel.GetStyleProperties(recordTypeTraits.Select(f => f.RecordTypeTrait).ToList());
			styleConfigurationControl.StyleViewModel.Load(styleProperties, styleMetaData, false);
			return new ConditionalActionViewModel(a, null, _log, styleConfigurationControl);
		}

		if (a.Type == ConditionalActionType.RunScript)
		{
			return new ConditionalActionViewModel(a, null, _log, null);
		}

		// Matching is by trait id over all traits of the parent, and the first match wins; a miss
		// logs a detailed warning and a generic error.
		var recordTypeTrait = recordTypeTraits.FirstOrDefault(f => f.Trait.Id == a.TargetTraitId)?.RecordTypeTrait;
		if (recordTypeTrait == null)
		{
			_log.LogWarning($"Failed to find recordType trait matching trait ID {a.TargetTraitId} for conditional {a.Type} action on {item.ConditionRecordTypeTrait.Name}");
			_log.LogError($"Failed to find conditional action target");
			return null;
		}

		return new ConditionalActionViewModel(a, new ConditionalFilterOption(recordTypeTrait, item.RecordType, recordTypeTrait.Trait?.Name, item), _log, null);
	}
}
