/*
 * Holds the steps of a report-generation wizard and two small item types its lists use.
 * PageSetupStep keeps paper size, orientation, quality, zoom and layout as paired booleans over
 * single fields. Its custom button stores the step in Host.ReportMetaData under its type name,
 * then either raises ExportRequested or goes back. RecordDetailsStep and
 * RelatedRecordTypeDetailsStep edit field selection held on the shared Host and then move on
 * through GoToReportOverview. RelatedRecordTypeDetailsStep copies menu choices onto the record
 * type view models before it leaves, and uses Host.IsLoading as a busy flag shared with other
 * work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel.ReportWizard
{
	public partial class PageSetupStep : GenerateReportWizardStep, IPdfExportStep
	{
		private MenuItem<PageSizes> _selectedPaperSize;
		private RelayCommand _customButtonCommand;
		private string _customButtonText;
		private bool _isCurrentZoom;
		private bool _isLandscape;
		private bool _isNormalQuality;
		private string _summaryText;
		private bool _showZoomOptions;

		public PageSetupStep(GenerateReportWizardStep previous, bool supportsImmediateExport = false) : base(previous.Host, previous,
			false)
		{
			// One menu item is built per enum value, in declaration order, and a click on any item
			// goes to OnPageSizeSelected. ToDisplay throws for a value it has no case for, so
			// every enum member needs a case there.
			PageSizes = Enum.GetValues(typeof(PageSizes))
				.OfType<PageSizes>()
				.Select(s => new MenuItem<PageSizes>(OnPageSizeSelected, s, ToDisplay(s)))
				.ToList();

			SupportsImmediateExport = supportsImmediateExport;
			// The first enum value is the default size, and setting it also fills the summary
			// through the property setter.
			SelectedPaperSize = PageSizes.First();
			IsLandscape = true;
			IsCurrentZoom = true;
			IsNormalQuality = true;
			InvalidateSummaryText();
			// With immediate export the button finishes the wizard by exporting and zoom choices
			// are hidden; otherwise the button returns to the earlier step.
			CustomButtonText = SupportsImmediateExport ? "export" : "back";
			ShowZoomOptions = !SupportsImmediateExport;
		}

		public event EventHandler<HandledEventArgs> ExportRequested;
		private bool _isOneRecordPerPage;

		public bool IsOneRecordPerPage
		{
			get { return _isOneRecordPerPage; }
			set { SetProperty(ref _isOneRecordPerPage, value); }
		}

		public bool SupportsImmediateExport { get; }

		public string CustomButtonText
		{
			get { return _customButtonText; }
			set { SetProperty(ref _customButtonText, value); }
		}

		public string SummaryText
		{
			get { return _summaryText; }
			set { SetProperty(ref _summaryText, value); }
		}

		public MenuItem<PageSizes> SelectedPaperSize
		{
			get { return _selectedPaperSize; }
			// The summary text follows the paper size, so any change of size rewrites it.
			set { if (SetProperty(ref _selectedPaperSize, value)) InvalidateSummaryText(); }
		}

		public IList<MenuItem<PageSizes>> PageSizes { get; }

		public bool IsLandscape
		{
			get { return _isLandscape; }
			set
			{
				if (SetProperty(ref _isLandscape, value))
				{
					// IsPortrait has no field of its own, so its change is raised here for
					// bindings.
					OnPropertyChanged(nameof(IsPortrait));
				}
			}
		}


		/// <summary>
		/// Inverse view of IsLandscape, so a radio pair bound to both writes the one field. Quality
		/// and zoom below use the same pattern.
		/// </summary>
		public bool IsPortrait
		{
			get { return !IsLandscape; }
			set { IsLandscape = !value; }
		}

		public bool IsNormalQuality
		{
			get { return _isNormalQuality; }
			set
			{
				if (SetProperty(ref _isNormalQuality, value))
				{
					OnPropertyChanged(nameof(IsHighQuality));
				}
			}
		}

		public bool IsHighQuality
		{
			get { return !IsNormalQuality; }
			set { IsNormalQuality = !value; }
		}

		public bool IsCurrentZoom
		{
			get { return _isCurrentZoom; }
			set
			{
				if (SetProperty(ref _isCurrentZoom, value))
				{
					OnPropertyChanged(nameof(IsBestFitZoom));
				}
			}
		}

		public bool IsBestFitZoom
		{
			get { return !IsCurrentZoom; }
			set { IsCurrentZoom = !value; }
		}

		/// <summary>
		/// Created on first use and then reused.
		/// </summary>
		public RelayCommand CustomButtonCommand => _customButtonCommand ??
			(_customButtonCommand = new RelayCommand(OnCustomButtonClick));

		public bool ShowZoomOptions
		{
			get { return _showZoomOptions; }
			set { SetProperty(ref _showZoomOptions, value); }
		}

		public bool IsAutoLayout
		{
			get { return _layoutType == PdfLayout.Auto; }
			set
			{
				// Setting false does nothing, so Auto is left only by choosing List or Table.
				if (value) LayoutType = PdfLayout.Auto;
			}
		}

		public bool IsListLayout
		{
			get { return LayoutType == PdfLayout.List; }
			set
			{
				// Clearing List while it is active falls back to Auto; clearing it when another
				// layout is active changes nothing.
				if (value)
					LayoutType = PdfLayout.List;
				else if (LayoutType == PdfLayout.List)
					LayoutType = PdfLayout.Auto;
			}
		}

		public bool IsTableLayout
		{
			get { return LayoutType == PdfLayout.Table; }
			set
			{
				// Clearing Table writes the field directly and raises only the IsTableLayout
				// change, not the LayoutType, IsAutoLayout or IsListLayout changes.
				if (value)
					LayoutType = PdfLayout.Table;
				else if (LayoutType == PdfLayout.Table)
					SetProperty(ref _layoutType, PdfLayout.Auto, nameof(IsTableLayout));
			}
		}

		/// <summary>
		/// One field backs LayoutType and all three layout flags.
		/// </summary>
		PdfLayout _layoutType;

		public PdfLayout LayoutType
		{
			get { return _layoutType; }
			set
			{
				// All three flags are raised so every radio button rereads its state after one
				// change.
				if (SetProperty(ref _layoutType, value))
				{
					OnPropertyChanged(nameof(IsAutoLayout));
					OnPropertyChanged(nameof(IsListLayout));
					OnPropertyChanged(nameof(IsTableLayout));
				}
			}
		}

		/// <summary>
		/// A picked size becomes the selected paper size.
		/// </summary>
		private void OnPageSizeSelected(MenuItem<PageSizes> pageSize)
		{
			SelectedPaperSize = pageSize;
		}

		/// <summary>
		/// Letter, Ledger and A2 come from localized resources, while the C, D and E sheets show
		/// their inch dimensions inline.
		/// </summary>
		private string ToDisplay(PageSizes pageSizes)
		{
			switch (pageSizes)
			{
				case Galsanex.ViewModel.ReportWizard.PageSizes.Letter:
				{
					return StringResources.PageSetup_Letter;
				}

				case Galsanex.ViewModel.ReportWizard.PageSizes.Ledger:
				{
					return StringResources.PageSetup_Ledger;
				}

				case Galsanex.ViewModel.ReportWizard.PageSizes.A2:
				{
					return StringResources.PageSetup_A2;
				}

				case Galsanex.ViewModel.ReportWizard.PageSizes.CSheet:
				{
					return "17x22\"";
				}
				case Galsanex.ViewModel.ReportWizard.PageSizes.DSheet:
				{
					return "22x34\"";
				}
				case Galsanex.ViewModel.ReportWizard.PageSizes.ESheet:
				{
					return "34x44\"";
				}
				default:
				{
					throw new ArgumentOutOfRangeException(nameof(pageSizes), pageSizes, null);
				}
			}
		}

		private void OnCustomButtonClick()
		{
			// The metadata dictionary is created on first use. Later clicks overwrite the same
			// key, so it holds at most one page setup entry.
			if (Host.ReportMetaData == null)
			{
				Host.ReportMetaData = new Dictionary<string, object>
				{
					{ nameof(PageSetupStep), this }
				};
			}
			else
			{
				Host.ReportMetaData[nameof(PageSetupStep)] = this;
			}

			if (SupportsImmediateExport)
			{
				// Fresh args are passed, and whether a handler sets Handled is not read here.
				RaiseExportRequested(new HandledEventArgs());
			}
			else
			{
				BackCommand.Execute(null);
			}
		}

		public virtual void RaiseExportRequested(HandledEventArgs e)
		{
			ExportRequested?.Invoke(this, e);
		}

		public void InvalidateSummaryText()
		{
			// SelectedPaperSize must be set before this runs, which the constructor does before it
			// calls this method.
			SummaryText = SelectedPaperSize.Text;
		}
	}

	public class RecordDetailsStep : GenerateReportWizardStep
	{
		AsyncRelayCommand _nextCommand;
		RelayCommand _toggleSelectAllCommand;

		public RecordDetailsStep(GenerateReportWizardStep previous) : base(previous.Host, previous, false)
		{
			// With no fields nothing is subscribed, and SelectAll then reads false.
			if (Host.RecordFields == null) return;
			foreach (var f in Host.RecordFields) f.PropertyChanged += OnFieldPropertyChanged;
		}

		public AsyncRelayCommand NextCommand => _nextCommand ?? (_nextCommand = new AsyncRelayCommand(OnNextClick));

		public string RecordTypeName => Host.RelatedFilterRecordType?.Name
			?? Host.ReportItems.FirstOrDefault()?.FormName;

		public bool SelectAll
		{
			// All returns true on an empty list, so an empty field list reads as selected, while a
			// null list reads false.
			get => Host.RecordFields?.All(f => f.IsSelected) == true;

			set
			{
				ToggleSelectAll(value);
			}
		}

		public RelayCommand ToggleSelectAllCommand => _toggleSelectAllCommand ?? (_toggleSelectAllCommand = new RelayCommand(ToggleSelectAll));


		private void OnFieldPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only top-level fields are subscribed, so a change to a child alone does not refresh
			// SelectAll.
			if (e.PropertyName.Equals(nameof(TraitColumnViewModel.IsSelected))) OnPropertyChanged(nameof(SelectAll));
		}

		protected override void OnReshow()
		{
			// Export buttons are hidden whenever the wizard comes back to this step.
			Host.ShowExportButtons = false;
			base.OnReshow();
		}

		private void ToggleSelectAll()
		{
			// If any field is unselected, SelectAll is false and every field gets selected. If all
			// are selected, every field is cleared.
			var selectAll = !SelectAll;
			ToggleSelectAll(selectAll);
		}

		private void ToggleSelectAll(bool selectAll)
		{
			// Expects RecordFields to be set; the null guard in the constructor does not cover
			// this loop.
			foreach (var field in Host.RecordFields)
			{
				field.IsSelected = selectAll;

				// Children are set one level deep only.
				if (field.Children != null)
				{
					foreach (var child in field.Children)
					{
						child.IsSelected = selectAll;
					}
				}
			}
		}

		Task OnNextClick()
		{
			return GoToReportOverview();
		}
	}

	public class RelatedRecordTypeDetailsStep : GenerateReportWizardStep
	{
		AsyncRelayCommand _nextCommand;
		List<MenuItem<ReportRecordTypeFieldsViewModel>> _relatedRecordTypes;
		/// <summary>
		/// Reads "next" until the step is reached from the overview, then "back".
		/// </summary>
		string _transitionText = "next";

		public RelatedRecordTypeDetailsStep(GenerateReportWizardStep previous) : base(
			previous.Host, previous, false)
		{
		}

		public AsyncRelayCommand NextCommand => _nextCommand ?? (_nextCommand = new AsyncRelayCommand(OnNextClick));
		public ReportRecordTypeFieldsViewModel SelectedRecordTypeType => Host.CurrentRelatedRecordType;

		public List<MenuItem<ReportRecordTypeFieldsViewModel>> RelatedRecordTypes
		{
			get { return _relatedRecordTypes; }
			set { SetProperty(ref _relatedRecordTypes, value); }
		}

		public string TransitionText
		{
			get { return _transitionText; }
			set { SetProperty(ref _transitionText, value); }
		}

		protected override void OnShow()
		{
			if (SelectedRecordTypeType?.RelatedRecordTypes?.Count > 0)
			{
				// Each related type becomes a menu item, pre-ticked when it already has selected
				// fields.
				RelatedRecordTypes = SelectedRecordTypeType.RelatedRecordTypes
					.Select(f => new MenuItem<ReportRecordTypeFieldsViewModel>(OnRelatedTypeSelected, f, f.Text, f.Icon)
					{
						Color = f.Color,
						IsSelected = f.HasSelectedFields
					})
					.ToList();
			}
			else
			{
				RelatedRecordTypes = null;
			}

			Host.ShowExportButtons = false;

			// Coming from the overview means this step was reopened to edit, so the button text
			// changes.
			if (Previous is ReportOverviewStep)
			{
				TransitionText = "back";
			}

			base.OnShow();
		}

		void OnRelatedTypeSelected(MenuItem<ReportRecordTypeFieldsViewModel> obj)
		{
			// A click only flips the menu tick, and field selection is applied later by
			// InvalidateIncludedRecordTypes.
			obj.IsSelected = !obj.IsSelected;
		}

		protected override async Task GoBack()
		{
			// Choices are applied on both back and next, so leaving either way keeps them.
			await InvalidateIncludedRecordTypes();
			await base.GoBack();
		}

		private async Task OnNextClick()
		{
			await InvalidateIncludedRecordTypes();
			await GoToReportOverview();
		}

		private async Task InvalidateIncludedRecordTypes()
		{
			if (RelatedRecordTypes != null)
			{
				// Polls every 50 ms until other work clears the shared flag, then claims it.
				while (Host.IsLoading)
				{
					await Task.Delay(50);
				}

				Host.IsLoading = true;

				foreach (var relatedRecordType in RelatedRecordTypes)
				{
					// Only mismatches are changed. For example, a ticked type with no selected
					// fields gets SelectAll, and an unticked type that has fields gets
					// DeselectAll.
					if (relatedRecordType.IsSelected && !relatedRecordType.Key.HasSelectedFields)
					{
						await relatedRecordType.Key.SelectAll();
					}
					else if (!relatedRecordType.IsSelected && relatedRecordType.Key.HasSelectedFields)
					{
						await relatedRecordType.Key.DeselectAll();
					}
				}

				Host.IsLoading = false;
			}
		}
	}

	/// <summary>
	/// A name and value pair shown in a list owned by a SetupPdfReportStep, and able to remove
	/// itself from it.
	/// </summary>
	public class ReportAttribute : ViewModelBase
	{
		string _name;
		RelayCommand _removeAttributeCommand;
		string _value;

		public ReportAttribute(SetupPdfReportStep parent, string name = null)
		{
			Name = name;
			Parent = parent;
		}

		public SetupPdfReportStep Parent { get; set; }

		public string Name
		{
			get { return _name; }
			set { SetProperty(ref _name, value); }
		}

		public string Value
		{
			get { return _value; }
			set { SetProperty(ref _value, value); }
		}

		public RelayCommand RemoveAttributeCommand => _removeAttributeCommand ??
		                                              (_removeAttributeCommand =
			                                              new RelayCommand(RemoveAttribute));

		void RemoveAttribute()
		{
			// Parent must be set, and it is the list on the parent that loses this entry.
			Parent.AdditionalAttributes.Remove(this);
		}
	}

	public class IncludedRecordTypeItem : MenuItem<ReportRecordTypeFieldsViewModel>
	{
		RelayCommand _toggleSelectAllCommand;

		public IncludedRecordTypeItem(Action<MenuItem<ReportRecordTypeFieldsViewModel>> action,
			ReportRecordTypeFieldsViewModel key, string displayName, AppIcon icon) :
			base(action, key, displayName, icon)
		{
		}

		public RelayCommand ToggleSelectAllCommand => _toggleSelectAllCommand ??
			(_toggleSelectAllCommand = new RelayCommand(ToggleSelectAll));

		private void ToggleSelectAll()
		{
			// The target state is the opposite of the key's all-selected state, and the item's own
			// tick is set to match.
			var selectAll = !Key.IsAllSelected;
			Key.ToggleSelectAll(selectAll);
			IsSelected = selectAll;
		}
	}
}
