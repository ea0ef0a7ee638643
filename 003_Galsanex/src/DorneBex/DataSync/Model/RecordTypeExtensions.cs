using System.Text.Json.Serialization;
using System.Windows.Input;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.Data;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.Model;

public static partial class RecordTypeExtensions {
	/// <summary>
	/// Sort a collection of forms such that groups, sections, and subsections are sorted.
	///
	/// For example, let's say a group 1, subsections 1.1, 1.2, 1.2.1, in
	/// that order, but they're out of order in the given collection.  Here's what would happen:
	///
	/// 1. We add our group to the sorted list first.
	/// 2. We iterate until we come to something with an existing parent - subsection 1.1 in this
	///    case.  We add this one to the sorted list, juggling the children around on each
	///    subsequent sort.
	/// 3. Subection 1.2 has an existing parent now as well (the group), so we add that one, and
	///    and add its child and grandchildren.
	/// 4. Repeat.
	///
	/// Any forms that don't find an existing parent will be left out of the list that is returned
	/// by default.
	///
	/// If <paramref name="allowMissingParents"/> is <c>True</c>,  any orphaned forms are added at the end,
	/// and their sub forms  follow.  This can be useful for situations when we're updating and might be in
	/// a middle state, where one incorrect subsection might be missing its parent momentarily.
	/// </summary>
	public static List<RecordType> TreeSort(this IEnumerable<RecordType> forms, bool allowMissingParents = false) {
		var sorter = new RecordTypeTreeSorter(forms, allowMissingParents);
		return sorter.GetSortedRecordTypes();
	}

	public static string ComputeRecordName(RecordType recordType, IEnumerable<(RecordTypeTrait, IEnumerable<ITraitData>)> traitPairs) {
		// Only the first data value of each trait is used for the name; a trait with no values
		// pairs with null.
		var results = traitPairs.Select(item => (item.Item1, item.Item2.FirstOrDefault())).ToList();
		return ComputeRecordName(results, recordType.Name);
	}

	public static string ComputeRecordName(this IEnumerable<(RecordTypeTrait, TraitDataBase)> traitData, string formName) {
		// A null data value throws here on item.Item2.Trait, before the wrapper constructor can
		// raise its own error.
		var renderers = traitData.Select(item => (ITraitDataRenderer)new WrapperRenderer(item.Item1, item.Item2.Trait, item.Item2)).ToList();
		return ComputeRecordName(renderers, formName);
	}

	public static string ComputeRecordName(this IEnumerable<(RecordTypeTrait, ITraitData)> traitData, string formName) {
		// The trait comes from the form trait, so a null form trait throws here.
		var renderers = traitData.Select(item => (ITraitDataRenderer)new WrapperRenderer(item.Item1, item.Item1.Trait, item.Item2)).ToList();
		return ComputeRecordName(renderers, formName);
	}

	/// <summary>
	/// A virtual renderer that wrapps around a raw value.  This simplifies what we do in the other
	/// method, as well as being able to take raw values with no traits.
	/// </summary>
	private sealed class WrapperRenderer : ITraitDataRenderer {
		public WrapperRenderer(RecordTypeTrait recordTypeTrait, Trait trait, ITraitData traitData) {
			Trait = trait ?? throw new ArgumentNullException(nameof(trait));
			RecordTypeTrait = recordTypeTrait ?? throw new ArgumentNullException(nameof(recordTypeTrait));
			TraitData = traitData ?? throw new ArgumentNullException(nameof(traitData));
		}

		public string DisplayValue => null;
		public void Dispose() { }
		public object GetRawValue() => null;
		public bool IsLoaded => true;
		public Trait Trait { get; }
		public RecordTypeTrait RecordTypeTrait { get; }
		public RecordData RecordData => null;
		public IRecord Record => null;
		public global::Galsanex.Model.IProjectStorage Storage => null;
		public IApplication App => null;
		public string TraitName => Trait?.Name;
		public ILogger Logger => null;
		public AppIcon TraitIcon => default;
		public string TraitIconColor => null;
		public bool HasIcon => false;
		public Task LoadAsync() => Task.CompletedTask;
		public event EventHandler<global::Galsanex.HandledAsyncEventArgs> PreviewViewDetails { add { } remove { } }
		public ICommand ViewDetailsCommand => null;
		public ITraitData TraitData { get; }
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged { add {} remove {} }
	}

	public static async Task<string> ComputeRecordName(this Record result, global::Galsanex.Model.IProjectStorage storage) {
		var recordData = await result.FetchRecordData();
		// Renderers are loaded one at a time, in record data order, before naming, so display
		// values are ready.
		var renderers = recordData.Select(item => (ITraitDataRenderer)TraitDataRenderer.Create(item, storage, false)).ToList();
		foreach (var renderer in renderers) {
			await renderer.LoadAsync();
		}

		return ComputeRecordName(renderers);
	}

	public static string ComputeRecordName(this IEnumerable<ITraitDataRenderer> renderers) {
		// Use the Name of this record's RecordType, or its first
		// RecordTypeTrait, whichever is available first
		string formName = null;
		var results = renderers.ToList();
		// The loop keeps the first non-null form name. If RecordTypeTrait is set but its
		// RecordType is null, this throws.
		foreach (var item in results) {
			if (formName == null) formName = item.RecordTypeTrait?.RecordType.Name;
		}

		return ComputeRecordName(results, formName);
	}

	/// <summary>
	/// The order of fallbacks is a name trait value, then a name built from the traits, then the
	/// form name with a timestamp.
	/// </summary>
	private static string ComputeRecordName(this IReadOnlyList<ITraitDataRenderer> traitData, string formName) {
		return GetNameTraitValue(traitData)
		       ?? DetermineRecordName(traitData, formName)
		       ?? GetDefaultRecordName(formName);
	}

	private static (RecordTypeTrait RecordTypeTrait, RecordType RecordType, Trait Trait, ITraitData TraitData,
		ITraitDataDisplayValue DisplayValue) CreateRecordNameInput(ITraitDataRenderer renderer) {
		var recordTypeTrait = renderer.RecordTypeTrait;
		// When there is no form trait, the form comes from renderer.Record. The wrapper returns
		// null there, so this case throws for wrapped values.
		var recordType = renderer.RecordTypeTrait?.RecordType ?? renderer.Record.RecordType;
		var trait = renderer.RecordTypeTrait?.Trait ?? renderer.Trait;
		var traitData = renderer.TraitData;
		// This cast assumes every renderer also implements ITraitDataDisplayValue. One that does
		// not throws InvalidCastException.
		var nameValue = (ITraitDataDisplayValue)renderer;
		return (recordTypeTrait, recordType, trait, traitData, nameValue);
	}

	public static async Task<RecordType> CopySubsectionForm(this RecordType existing, ITemplateStorage storage, ILogger logger, Galsanex.Ioc.IAnalytics analytics,
		bool groupUnderExisting = false,
		Func<RecordType, RecordType> configureForm = null) {
		var wizardViewModel = new RecordTypeCreationWizardViewModel(storage, logger, analytics) {
			FormName = existing.Name
		};

		// The wizard's ParentGroup is only set on request, but the new form always has the
		// existing form as both group and subsection parent.
		if (groupUnderExisting) wizardViewModel.ParentGroup = existing;
		var newForm = new RecordType(existing.Name, existing.Icon, existing.Color) {
			GroupParent = existing,
			SubSectionParent = existing
		};

		// The callback may return a different instance, and that instance is the one saved and
		// returned.
		if (configureForm != null) newForm = configureForm(newForm);

		logger?.LogDebug("Copying " + existing.Name + " to create new subsection");
		await wizardViewModel.SaveNewForm(newForm, existing);
		return newForm;
	}

	public static async Task<RecordTypeTrait> CreateSubsectionRecordTypeTrait(this RecordType subsectionRecordType, Trait trait, RecordType recordType,
		ITemplateStorage templateStorage,
		ILogger logger, bool isNewTrait = true, Func<RecordTypeTrait, RecordTypeTrait> configureRecordTypeTrait = null) {
		var viewModel = new NewTraitSetupViewModel(DataType.Link, subsectionRecordType.Name);

		var recordTypeTrait = new RecordTypeTrait(recordType, trait) {
			RelatedRecordTypeId = subsectionRecordType.Id
		};

		// A callback returning null keeps the original form trait.
		recordTypeTrait = configureRecordTypeTrait?.Invoke(recordTypeTrait) ?? recordTypeTrait;

		// ConfigureAwait(false) means the logging and return may run off the calling context.
		await viewModel.Save(recordTypeTrait, templateStorage, isNewTrait).ConfigureAwait(false);
		logger?.LogDebug("Created new subsection trait on " + recordType.Name);

		return recordTypeTrait;
	}

	/// <summary>
	/// Local time is used. For example, 3:00 PM gives "Form - 5 Mar 2024 3PM", because ":00 " is
	/// removed, while 3:15 PM stays "3:15 PM". A null form name leaves just " - ..." with its
	/// leading space.
	/// </summary>
	public static string GetDefaultRecordName(string formName) => formName + DateTime.Now.ToString(" - d MMM yyyy h:mm tt").Replace(":00 ", string.Empty);
}
