/*
 * Holds the editing state for a filter on one trait of a record type, and builds a TraitFilter
 * from it. The constructor copies the AND/OR choice, the comparison and the display name from an
 * existing filter, then clears IsEdited. After that, setter changes, selecting a comparison, and
 * any notified property whose name contains "Value", "SearchText" or "SelectedItems" set IsEdited.
 * Subclasses supply the values through GetTraitFilter, usually by calling CreateTraitFilter.
 * GetDisplayName composes the name that InvalidateFilterName writes back to FilterName.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;

namespace Galsanex.ViewModel.Filtering
{
	public abstract class TraitFilterControlViewModel : ViewModelBase
	{
		public IProjectStorage Storage { get; }
		
		public RecordTypeTrait RecordTypeTrait { get; }
		public TraitFilter ExistingFilter { get; }
		
		public Trait Trait => RecordTypeTrait.Trait;

		private bool _isActive = true;
		public bool IsActive
		{
			get => _isActive;
			set => SetProperty(ref _isActive, value);
		}

		private bool _isEdited; 
		public bool IsEdited
		{
			get => _isEdited;
			set => SetProperty(ref _isEdited, value);
		}

		/// <summary>
		/// Plain auto-property with no change notification, so toggling it never sets IsEdited.
		/// CreateTraitFilter turns it into IsDisplayValue = true, or null rather than false.
		/// </summary>
		public bool IsDisplayValueFilter { get; set; }

		public bool IsExisting => ExistingFilter != null;

		/// <summary>
		/// One backing field serves both AndSelected and OrSelected, so they are always opposites,
		/// and new filters default to AND.
		/// </summary>
		private bool _andSelected = true;
		public bool OrSelected 
		{
			get => !_andSelected;
			set => AndSelected = !value;
		}

		public bool AndSelected 
		{
			get => _andSelected;
			set
			{
                // OrSelected has no field of its own, so its notification is raised here whenever
                // the AND value really changes. This keeps bindings to either property in step.
                if (SetProperty(ref _andSelected, value))
                {
	                OnPropertyChanged(nameof(OrSelected));
                }
			}
		}

		private IList<ComparisonTypeViewModel> _allowedComparisonTypes;

		public IList<ComparisonTypeViewModel> SupportedComparisons
		{
			// Built lazily on first read, so the constructor's SelectComparison call runs the
			// virtual IsSupportedComparison and CreateComparisonItem before any derived
			// constructor body has run.
			get => _allowedComparisonTypes ??= AllComparisonTypes
				                                   .Where(IsSupportedComparison)
				                                   .Select(CreateComparisonItem)
				                                   .ToList();
			protected set => SetProperty(ref _allowedComparisonTypes, value);
		}

		private ComparisonTypeViewModel _selectedComparison;
		public ComparisonTypeViewModel SelectedComparison
		{
			get => _selectedComparison;
			set => SetSelectedComparison(value);
		}

		private bool _isValid = true;
		public bool IsValid
		{
			get => _isValid;
			set => SetProperty(ref _isValid, value);
		}

		private string _filterName;
		public string FilterName
		{
			get => _filterName;
			set
			{
                if (SetProperty(ref _filterName, value))
                {
	                IsEdited = true;
                }
			}
		}
		
		protected TraitFilterControlViewModel(IProjectStorage storage, RecordTypeTrait recordTypeTrait, TraitFilter existingFilter)
			: base(storage.Logger)
		{
			Storage = storage;
			RecordTypeTrait = recordTypeTrait;
			ExistingFilter = existingFilter;
			// With no existing filter, the defaults stay: active, AND, no comparison, no name and
			// not edited.
			if (ExistingFilter is null)
			{
				return;
			}

			if (ExistingFilter.ChainLogic == LogicOperator.Or)
			{
				OrSelected = true;
			}

			SelectComparison(ExistingFilter.Comparison);
			FilterName = ExistingFilter.DisplayName;
			// SelectComparison and the FilterName setter both set IsEdited, so it is reset here
			// and a freshly loaded filter starts unedited.
			IsEdited = false;
		}

		/// <summary>
		/// Returns false and leaves the selection unchanged when the comparison is not in
		/// SupportedComparisons. By default that happens for Between.
		/// </summary>
		public bool SelectComparison(Comparison comparison)
		{
			foreach (ComparisonTypeViewModel item in SupportedComparisons)
			{
				if (item.Comparison != comparison)
				{
					continue;
				}

				SelectedComparison = item;
				return true;
			}

			return false;
		}

		protected virtual ComparisonTypeViewModel CreateComparisonItem(Comparison comparison)
		{
			return new ComparisonTypeViewModel(comparison);
		}

		protected virtual bool IsSupportedComparison(Comparison comparison)
		{
			return comparison != Comparison.Between;
		}

		protected virtual void SetSelectedComparison(ComparisonTypeViewModel value)
		{
			IsEdited = true;
			// IsEdited is set even when the same item is selected again.
			SetProperty(ref _selectedComparison, value, nameof(SelectedComparison));
		}

		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// This is a substring match, so names such as "MinValue" or "SelectedValue" also
			// count. The check keys on the name only, not on whether the value actually changed.
			// IsEdited's own notification does not match, so this does not recurse.
			if (e.PropertyName != null && (e.PropertyName.Contains("Value")
			                               || e.PropertyName.Contains("SearchText")
			                               || e.PropertyName.Contains("SelectedItems")))
			{
				IsEdited = true;
			}
		}

		public virtual Task Load()
		{
			return Task.CompletedTask;
		}

		public abstract TraitFilter GetTraitFilter();

		/// <summary>
		/// Builds the filter on this trait with the selected comparison, the AND/OR choice and the
		/// display name. Further values become nested filters joined by OR, so the filter matches
		/// any of the values.
		/// </summary>
		protected TraitFilter CreateTraitFilter(object? value, string? displayValue, IEnumerable<object?>? moreValues = null)
		{
			// With no comparison selected, every filter built here falls back to Equal.
			Comparison? comparison = SelectedComparison?.Comparison;
			// Example: value a with moreValues [b, c] gives a filter on a with two nested OR
			// filters on b and c, all using the same comparison. An empty sequence gives Count 0,
			// and NestedLogic and NestedFilters stay null.
			List<TraitFilter>? nested = moreValues?
				.Select(v => new TraitFilter(Trait.Id, v)
				{
					RecordTypeId = RecordTypeTrait.RecordTypeId,
					Comparison = comparison ?? Comparison.Equal,
					ChainLogic = LogicOperator.Or,
					TraitDataType = Trait.DataType,
				})
				.ToList();
			return new TraitFilter(Trait.Id, value)
			{
				RecordTypeId = RecordTypeTrait.RecordTypeId,
				Comparison = comparison ?? Comparison.Equal,
				ChainLogic = AndSelected ? LogicOperator.And : LogicOperator.Or,
				IsActive = IsActive,
				IsDisplayValue = IsDisplayValueFilter ? true : null,
				TraitDataType = Trait.DataType,
				NestedLogic = nested?.Count > 0 ? LogicOperator.Or : null,
				NestedFilters = nested?.Count > 0 ? nested : null,
				DisplayName = GetDisplayName(displayValue ?? string.Empty, comparison, Trait.Name),
			};
		}

		/// <summary>
		/// Example: a String trait "Color" with Equal and "red" gives "Color", then Equal's display
		/// name, then 'red' in quotes. Other data types use the value unquoted.
		/// </summary>
		protected virtual string GetDisplayName(string displayValue, Comparison? comparison, string traitName)
		{
			if (Trait.DataType == DataType.String)
			{
				if (comparison == Comparison.IsNullOrEmpty || comparison == Comparison.IsNotNullOrEmpty)
				{
					// Null-or-empty comparisons take no value, so the name ends with the
					// comparison followed by a trailing space.
					displayValue = string.Empty;
				}
				else
				{
					displayValue = '\'' + displayValue + '\'';
				}
			}

			return $"{traitName} {comparison?.ToDisplayName() ?? Comparison.Equal.ToDisplayName()} {displayValue}";
		}

		public virtual void InvalidateFilterName()
		{
			// Rebuilds the filter from the current state only to take its name. Setting FilterName
			// to a different value marks the filter as edited.
			TraitFilter traitFilter = GetTraitFilter();
			FilterName = traitFilter?.DisplayName;
        }

		/// <summary>
		/// Every Comparison value in the order Enum.GetValues returns them. SupportedComparisons
		/// narrows this list per instance.
		/// </summary>
		public static Comparison[] AllComparisonTypes =
			Enum.GetValues(typeof(Comparison))
				.Cast<Comparison>()
				.ToArray();
	}
}
