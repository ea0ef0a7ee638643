/*
 * A filter view model for free-text traits that keeps one search string and uses it as both the
 * filter value and its display text. Without an existing filter it defaults to Contains; with one,
 * the string is restored from the filter's value. The search box is hidden for comparisons that
 * test only for null or empty, and ordering and range comparisons are refused.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.Query;
using Galsanex.Model;

namespace Galsanex.ViewModel.Filtering
{
    public class TextTraitFilterControl : TraitFilterControlViewModel
    {
        private string? _searchText;
        private bool _showSearchText = true;

        public TextTraitFilterControl(
            IProjectStorage storage,
            RecordTypeTrait recordTypeTrait,
            TraitFilter existingFilter) : base(
            storage,
            recordTypeTrait,
            existingFilter)
        {
            if (existingFilter != null)
            {
                // Set on the field directly, so no change notification is raised during
                // construction.
                _searchText = existingFilter.GetValue<string>();
            }
            else
            {
                SelectComparison(Comparison.Contains);
            }
        }

        public bool ShowSearchText
        {
            get => _showSearchText;
            set => SetProperty(ref _showSearchText, value);
        }

        public string? SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }

        protected override void SetSelectedComparison(ComparisonTypeViewModel? value)
        {
            base.SetSelectedComparison(value);
            // A null value matches neither case and leaves the search box visible.
            if (value?.Comparison == Comparison.IsNullOrEmpty ||
                value?.Comparison == Comparison.IsNotNullOrEmpty)
            {
                ShowSearchText = false;
            }
            else
            {
                ShowSearchText = true;
            }
        }

        protected override bool IsSupportedComparison(Comparison comparison)
        {
            // Ordering and Between comparisons are excluded before the base rules are asked.
            if (comparison is Comparison.GreaterThan or Comparison.GreaterThanOrEqual
                or Comparison.LessThan or Comparison.LessThanOrEqual or Comparison.Between)
            {
                return false;
            }

            return base.IsSupportedComparison(comparison);
        }

        public override TraitFilter GetTraitFilter()
        {
            // The typed text is also the label, so it is null in both places when nothing was
            // entered.
            return CreateTraitFilter(SearchText, SearchText);
        }
    }
}
