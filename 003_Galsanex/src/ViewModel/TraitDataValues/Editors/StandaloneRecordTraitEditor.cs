using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// There are some cases were a <see cref="RecordValueEditor"/> with <see cref="TraitType.Record"/> value types
/// have no parent OR its parent is not of the same type as the record we are trying to save.
/// </summary>
public class StandaloneRecordTraitEditor : ViewModelBase, IRecordEditor
{
	/// <summary>
	/// Shared command that does nothing, since a single field has no next or previous field to move
	/// to.
	/// </summary>
	private readonly CommunityToolkit.Mvvm.Input.AsyncRelayCommand _noOpCommand = new(() => Task.CompletedTask);

	public StandaloneRecordTraitEditor(RecordData data, MutableRecord parentRecord, IProjectStorage storage)
	{
		Data = data;
		Storage = storage;
		App = storage.App;

		var loggerfactory = App.Ioc.Get<ILoggerFactory>();
		// This editor is passed as the host, so the value editor reports to it rather than to a
		// full form.
		ValueEditor = new RecordValueEditor(data.RecordTypeTrait, parentRecord, storage, storage.App.Ioc.Get<IAppSettings>(), loggerfactory.CreateLogger<RecordValueEditor>(), this);
		RecordTraits = new() { ValueEditor };
		// The visible fields are the same one-item collection as RecordTraits.
		VisibleFormFields = RecordTraits;
		OverrideLogger(loggerfactory.CreateLogger<StandaloneRecordTraitEditor>());

		FinalRecordType = data.RecordTypeTrait.RecordType;
		Record = parentRecord;

		// Selection is fixed to the only field, and Select accepts nothing else.
		Selected = ValueEditor;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (disposing)
		{
			ValueEditor?.Dispose();
		}
	}

	/// <summary>
	/// Creates a new <see cref="StandaloneRecordTraitEditor"/> and loads it.
	/// </summary>
	/// <param name="data"></param>
	/// <param name="storage"></param>
	/// <returns></returns>
	public static async Task<StandaloneRecordTraitEditor> Create(RecordData data, IProjectStorage storage)
	{
		// Edits go to the editable form of the record. The editor is loaded before it is returned,
		// so callers always get it loaded.
		var editableRecord = await data.Record.ToEditableObject();
		StandaloneRecordTraitEditor editor = new StandaloneRecordTraitEditor(data, editableRecord, storage);

		await editor.Load();
		return editor;
	}

	#region Properties

	public RecordData Data { get; }

	public RecordValueEditor ValueEditor { get; }

	public ICommand NextCommand => _noOpCommand;

	public ICommand PreviousCommand => _noOpCommand;

	public ObservableCollection<RecordValueEditor> RecordTraits { get; }

	public IEnumerable<RecordValueEditor> VisibleFormFields { get; }

	public IList<EditorConditionalLogicExecutor>? Conditions => null;

	public RecordValueEditor Selected { get; }

	public RecordType FinalRecordType { get; }

	public bool Loaded { get; private set; }

	public bool HasChangesAfterLoad => TraitDataEditor?.HasChangesAfterLoad ?? false;

	public IApplication App { get; }

	public IProjectStorage Storage { get; }

	public bool IsSoftSaving { get; private set; }

	public bool HasPrepopulatedGeometry => false;

	public bool IsEdit => Data.TraitData.IsActive;

	public MutableRecord Record { get; }

	public bool PresentAsSubsection => false;

	public IRecordEditor? SubsectionParent => null;

	public RecordViewModel? ContextRecord => null;

	#endregion

	#region "Methods"

	public TraitDataEditor? TraitDataEditor => ValueEditor?.TraitData;

	public event System.EventHandler? LoadComplete;

	public Task Select(IRecordValueEditor selected)
	{
		if (selected == Selected)
		{
			return Task.CompletedTask;
		}

		// Any other field cannot be selected, because this editor holds exactly one.
		throw new NotSupportedException();
	}

	/// <summary>
	/// Always true, because there are no other fields to validate against.
	/// </summary>
	public bool CanSave()
	{
		return true;
	}

	public async Task<bool> SoftSave(string saveTriggerSubsectionRecordId = "")
	{
		IsSoftSaving = true;
		// Commit first so the edited value is in Record before it is written; otherwise the save
		// would store the earlier value.
		await ValueEditor.Commit();
		await Save();
		IsSoftSaving = false;
		return true;
	}

	public void Invalidate()
	{
		// This editor doesn't have to indicate its invalid becsause it represents one data point
	}

	public async Task Load()
	{
		await ValueEditor.Load();
	}

	ILogger IRecordEditor.Logger => Logger;

	/// <summary>
	/// Saves the record.
	/// </summary>
	public async Task Save()
	{
		// Only this field's value is written: updated when the record already had it, inserted
		// otherwise.
		var traitData = ValueEditor.TraitData.TraitData.ToImmutableObject();
		if (IsEdit)
		{
			await Storage.Update(traitData, Data.Record);
		}
		else
		{
			await Storage.Insert(traitData, Data.Record);
		}

	}

	/// <summary>
	/// Called when [save record].
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="e">The <see cref="AsyncEventArgs"/> instance containing the event data.</param>
	internal async void OnSaveRecord(object? sender, AsyncEventArgs e)
	{
		Logger.LogDebug($"Auto saving stand-alone trait data {TraitDataEditor}");
		// Wrapping the save in HandleAsync lets whoever raised the event await its completion.
		await e.HandleAsync(async () =>
		{
			await Save();
		});
	}

	protected virtual void RaiseLoadComplete()
	{
		LoadComplete?.Invoke(this, EventArgs.Empty);
	}

	#endregion
}
