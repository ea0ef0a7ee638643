using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;
using System.ComponentModel;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// Represents a number edit control customized for SequenceNumber traits.
/// <para>This control is bound to <see cref="NumberTraitData"/> values.</para>
/// </summary>
public class SequenceNumberTraitDataEditor : NumberTraitDataEditor
{
	/// <summary>
	/// Initializes a new instance of the <see cref="SequenceNumberTraitDataEditor"/> class.
	/// </summary>
	/// <param name="traitData">The trait data.</param>
	/// <param name="host">The record value host.</param>
	public SequenceNumberTraitDataEditor(IRecordValueEditor host, MutableNumberTraitData traitData)
		: base(host, traitData)
	{
	}

	/// <summary>
	/// Occurs after sequence number is loaded
	/// </summary>
	public event System.EventHandler? SequenceNumberLoaded;

	/// <inheritdoc />
	protected override async Task OnLoadAsync()
	{
		// Base load runs first so Value holds any stored number before deciding whether a new one
		// must be proposed.
		await base.OnLoadAsync();

		// try to grab the max value of designated SequenceNumber field
		// form if for the new record
		if (Value is null || Value <= 0)
		{
			if (Trait.ValueType == TraitType.SequenceNumber)
			{
				Logger.LogInformation($"Loading a sequence number but the trait {Trait.Name}:{Trait.DataType} is not a sequence number type {Trait.ValueType}");
			}

			// With no context record yet, the proposal is deferred to whichever of the two
			// handlers below fires. Each handler detaches only itself.
			if (Parent.RecordEditor.ContextRecord is null)
			{
				Logger.LogDebug("Waiting for context to be established before loading sequence number");

				// listen for when record editor is done to then load the sequence
				Parent.RecordEditor.PropertyChanged += OnContextPropertyChanged;
				Parent.RecordEditor.LoadComplete += OnFormLoadComplete;
				return;
			}

			await LoadSequenceNumber(Parent.RecordEditor.ContextRecord.Record);
		}
	}

	/// <summary>
	/// Suggests the sequence number.
	/// </summary>
	private async void OnFormLoadComplete(object? sender, EventArgs e)
	{
		if (sender is EditRecordViewModel vm)
		{
			// Detach before loading so a later completion of the same form does not propose a
			// number again.
			vm.LoadComplete -= OnFormLoadComplete;
			// The value may have been filled in since loading started, so a number is only
			// proposed while it is still null or not positive.
			if (Value == null || Value <= 0)
			{
				// we may have this encoded into the message object we provided
				var sequencePrepop = vm.Message?.PrepopulatedRecords?.FirstOrDefault();
				await LoadSequenceNumber(sequencePrepop?.ValueRecord);

			}
		}
	}

	/// <summary>
	/// Called when [context property changed].
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
	private async void OnContextPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName!.Equals("ContextRecord"))
		{
			if (sender is INotifyPropertyChanged o)
			{
				o.PropertyChanged -= OnContextPropertyChanged;
			}

			if (sender is IRecordEditor editor && (Value == null || Value <= 0))
			{
				await LoadSequenceNumber(editor.ContextRecord?.Record);
			}
		}
	}

	/// <summary>
	/// Loads the next sequence number.
	/// </summary>
	/// <returns></returns>
	internal async Task LoadSequenceNumber(Record? context)
	{
		var metaData = new QueryMetaData();
		var recordQuery = new RecordQuery
		{
			RecordTypeFilters = [RecordTypeTrait.RecordType.Id],
			QueryMetaData = metaData,
		};

		if (context is not null)
		{
			// When a context record exists, the query is narrowed to it by its id.
			recordQuery = recordQuery with { RecordId = context.Id };
		}

		// Count first so that large sets never have every record loaded just to find the maximum.
		metaData.CountOnly = true;
		await Storage.SearchRecords(recordQuery);
		// Above 300 records the count is used instead of a scan, e.g. 450 records gives 451.
		if (metaData.Count > 300)
		{
			Value = metaData.Count + 1;
		}
		else
		{
			// load all records, get max value of sequence
			metaData.CountOnly = false;
			recordQuery = recordQuery with { TraitFilters = [new TraitFilter(Trait.Id, null) { Comparison = Comparison.IsNotNullOrEmpty, RecordTypeId = RecordTypeTrait.RecordTypeId } ], };
			var records = await Storage.SearchRecords(recordQuery);
			long? max = null;
			foreach (var record in records)
			{
				var trait = (await record.FetchRecordData())
							.Select(t => t.TraitData)
							.OfType<NumberTraitData>()
							.FirstOrDefault(t => t.TraitId == Trait.Id);

				// If the first record lacks the value, max stays null and the next record found
				// with a value seeds it.
				if (max == null)
				{
					max = trait?.Value;
				}
				else if (trait is not null && trait.Value > max)
				{
					max = trait.Value;
				}
			}

			// The result is never lower than count + 1. E.g. a max of 12 over 5 records gives 13,
			// and no stored values over 5 records gives 6.
			Value = System.Math.Max((max ?? 0) + 1, records.Count + 1);
		}

		OnSequenceNumberLoaded();
	}

	protected virtual void OnSequenceNumberLoaded()
	{
		SequenceNumberLoaded?.Invoke(this, EventArgs.Empty);
	}
}
