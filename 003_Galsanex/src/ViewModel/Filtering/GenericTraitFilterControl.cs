/*
 * Filter editor for traits compared only by text containment or by presence. The constructor
 * either restores the value text and the text box visibility from an existing filter, or starts
 * with IsNotNullOrEmpty. Choosing a comparison shows the text box only for Contains and
 * DoesNotContain. GetTraitFilter reads ValueText only while that box is shown.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.Model;

namespace Galsanex.ViewModel.Filtering;

public class GenericTraitFilterControl : TraitFilterControlViewModel
{
    private bool _showValueTextBox;
    private string? _valueText;

    public GenericTraitFilterControl(
        IProjectStorage storage,
        RecordTypeTrait recordTypeTrait,
        TraitFilter? existingFilter) :
        base(storage, recordTypeTrait, existingFilter)
    {
        if (existingFilter is not null)
        {
            // Only the value and the box visibility are set here, and the constructor returns
            // before the default comparison is applied.
            ValueText = existingFilter.Value?.ToString();

            if (existingFilter.Comparison is Comparison.DoesNotContain or Comparison.Contains)
            {
                ShowValueTextBox = true;
            }
            else
            {
                ShowValueTextBox = false;
            }

            return;
        }

        SelectComparison(Comparison.IsNotNullOrEmpty);
    }

    public bool ShowValueTextBox
    {
        get => _showValueTextBox;
        set => SetProperty(ref _showValueTextBox, value);
    }


    public string? ValueText
    {
        get => _valueText;
        set => SetProperty(ref _valueText, value);
    }

    /// <summary>
    /// Ordering and equality comparisons are rejected. An enum value outside the listed cases
    /// throws.
    /// </summary>
    protected override bool IsSupportedComparison(Comparison comparison)
    {
        switch (comparison)
        {
            case Comparison.Equal:
            case Comparison.LessThan:
            case Comparison.LessThanOrEqual:
            case Comparison.GreaterThan:
            case Comparison.GreaterThanOrEqual:
            case Comparison.NotEqual:
            case Comparison.Between:
                return false;

            case Comparison.DoesNotContain:
            case Comparison.Contains:
            case Comparison.IsNotNullOrEmpty:
            case Comparison.IsNullOrEmpty:
                return true;

            default:
                throw new ArgumentOutOfRangeException(nameof(comparison), comparison, null);
        }
    }

    /// <summary>
    /// ValueText serves as both the filter value and its display text, and text left over from an
    /// earlier Contains is dropped once the box is hidden.
    /// </summary>
    public override TraitFilter GetTraitFilter()
    {
        // Presence checks carry no value.
        return ShowValueTextBox ? CreateTraitFilter(ValueText, ValueText) : CreateTraitFilter(null, string.Empty);
    }

    /// <summary>
    /// The base updates the selection first. A null selection falls to the default case and hides
    /// the box.
    /// </summary>
    protected override void SetSelectedComparison(ComparisonTypeViewModel? value)
    {
        base.SetSelectedComparison(value);

        switch (value?.Comparison)
        {
            case Comparison.DoesNotContain:
            case Comparison.Contains:
                ShowValueTextBox = true;
                break;

            default:
                ShowValueTextBox = false;
                break;
        }
    }
}
