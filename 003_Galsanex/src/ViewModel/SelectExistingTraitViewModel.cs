/*
 * Lets the user reuse a trait that already exists on another record type by picking a group, then
 * a field within it. SelectExistingTraitViewModel builds one ExistingFormFieldsGroup per record
 * type, leaving out the parent's own, and sorts them by text. Each group loads its traits lazily.
 * Selecting a group, either through the setter or through the group's Select override, passes it
 * to Parent.SelectedFieldTypeGroup and then exposes its fields as SelectableFormFields. A field
 * raising Selected is forwarded to Parent.HandleFieldTypeSelection.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;

namespace Galsanex.ViewModel
{
	public class SelectExistingTraitViewModel : ViewModelBase
	{
		/// <summary>
		/// Fields of the currently selected group; null until a selected group has finished
		/// loading.
		/// </summary>
		private IReadOnlyList<NewTraitSetupViewModel> _selectableFormFields;
		private List<ExistingFormFieldsGroup> _formGroups;
		private NewTraitSetupViewModel _selectedFormField;
		private ExistingFormFieldsGroup _selectedFormGroup;

		public SelectExistingTraitViewModel(NewTraitViewModel newTraitViewModel) : base(newTraitViewModel.Logger)
		{
			Parent = newTraitViewModel;
		}

		public NewTraitViewModel Parent { get; }

		public List<ExistingFormFieldsGroup> FormGroups
		{
			get => _formGroups;
			private set => SetProperty(ref _formGroups, value);
		}

		public ExistingFormFieldsGroup SelectedFormGroup
		{
			get => _selectedFormGroup;
			set
			{
				if (SetProperty(ref _selectedFormGroup, value))
				{
					OnSelectedFormGroupChanged(value);
				}
			}
		}

		private async void OnSelectedFormGroupChanged(ExistingFormFieldsGroup value)
		{
			// The parent is updated before any loading, so clearing the selection (null) also
			// clears the parent's group.
			Parent.SelectedFieldTypeGroup = value;
			if (value == null)
			{
				return;
			}

			// A null list means the group has not been loaded yet; an empty list counts as loaded
			// and is not fetched again.
			if (value.FormFields == null)
			{
				await value.Load();
			}

			// It is possible that the user changed selected type again while trait id's were being fetched
			// In that scenario, we should not update the available traits
			if (SelectedFormGroup == value)
			{
				SelectableFormFields = value.FormFields;
			}
		}

		// Trait's that are compatible with the selected type(s)
		public IReadOnlyList<NewTraitSetupViewModel> SelectableFormFields
		{
			get => _selectableFormFields;
			set => SetProperty(ref _selectableFormFields, value);
		}

		public ITemplateStorage Storage => Parent.Storage;
		public NewTraitSetupViewModel SelectedFormField
		{
			get => _selectedFormField;
			set
			{
				if (SetProperty(ref _selectedFormField, value))
				{
					// Only an actual change of field refreshes the parent's commands.
					Parent.InvalidateCommands();
				}
			}
		}

		public async Task Load()
		{
			// The working message is hidden in finally, so it also goes away when OnLoad throws.
			var msg = WorkingMessage.Send("Load");
			try
			{
				await OnLoad();
			}
			finally
			{
				msg.Hide();
			}
		}

		private async Task OnLoad()
		{
			var allRecordTypes = (await Storage.GetRecordTypes())
				.Where(f => f != Parent.RecordType)
				.Select(f => new ExistingFormFieldsGroup(f, this))
				.ToList();

			// Sort, with natural sort to account for numeric suffixes in serial sorting (1,2,10,20)
			allRecordTypes.Sort((ExistingFormFieldsGroup i1, ExistingFormFieldsGroup i2) => NaturalSort.Compare(i1.Text, i2.Text));

			// Initial form group selection
			var toRemove = new List<ExistingFormFieldsGroup>();
			// Groups are loaded in sorted order until one has fields. With A empty, B holding
			// three fields and C not yet loaded, A is marked for removal, B is selected, and C is
			// kept without being loaded, so FormGroups ends up as B, C.
			foreach (var item in allRecordTypes)
			{
                if (item.FormFields == null)
                {
                    await item.Load();
                }

                if (item.FormFields?.Count > 0)
				{
					// B is already loaded at this point, so the change handler sets
					// SelectableFormFields without awaiting.
					SelectedFormGroup = item;
					break;
				}
				
				// collect forms that we have
				// confirmed have no available fields
				// we will remove them from the choice list
                toRemove.Add(item);
			}

			// If no group has fields, every group is removed, FormGroups is empty and nothing is
			// selected.
			allRecordTypes.RemoveAll((ExistingFormFieldsGroup f) => toRemove.Contains(f));
			FormGroups = allRecordTypes;
		}
	}

	public class ExistingFormFieldsGroup : FieldTypeGroup
	{
		private List<NewTraitSetupViewModel> _formFields;

		public ExistingFormFieldsGroup(RecordType recordType, SelectExistingTraitViewModel parent) : base(recordType.Name, parent.Parent)
		{
			Color = recordType.Color;
			Icon = recordType.GetIcon();
			RecordType = recordType;
			Parent = parent;

		}

		/// <summary>
		/// Loading happens before assignment, so the SelectedFormGroup setter finds the fields
		/// already present.
		/// </summary>
		protected override async Task Select()
		{
			if (_formFields == null)
			{
				await Load();
			}

			Parent.SelectedFormGroup = this;
		}

		public RecordType RecordType { get; }
		public SelectExistingTraitViewModel Parent { get; }
		ITemplateStorage Storage => Host.Storage;

		public async Task Load()
		{
			// The filter keeps traits with no related record type and traits related to the
			// parent's record type. When the parent has no record type, only unrelated traits
			// pass.
			var allTraits = (await Storage.GetRecordTypeTraits(RecordType))
				.Where(t => t.RelatedRecordTypeId == null || t.RelatedRecordTypeId == Parent.Parent.RecordType?.Id)
				.ToList();
			_formFields = [];
			foreach (var rtTrait in allTraits)
			{
				var ff = new NewTraitSetupViewModel(rtTrait.Trait!);
				// Picking any of these fields routes through OnExistingFieldSelected to the parent
				// trait view model.
				ff.Selected += OnExistingFieldSelected;
				_formFields.Add(ff);
			}

			// Sort, with natural sort to account for numeric suffixes in serial sorting (1,2,10,20)
			_formFields.Sort((NewTraitSetupViewModel i1, NewTraitSetupViewModel i2) => NaturalSort.Compare(i1.Name, i2.Name));
		}

		private async void OnExistingFieldSelected(object sender, EventArgs e)
		{
			await Parent.Parent.HandleFieldTypeSelection(sender as NewTraitSetupViewModel).ConfigureAwait(false);
		}

		/// <summary>
		/// This is null until Load runs.
		/// </summary>
		public override IEnumerable<IMenuItem> FieldTypeOptions => _formFields;

		public IReadOnlyList<NewTraitSetupViewModel> FormFields
		{
			get { return _formFields; }
		}
	}
}
