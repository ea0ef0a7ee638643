/*
 * Builds a filter editor for a link trait: a list editor, seeded with a blank record of the
 * trait's record type and an empty link value, collects the records the user picks, and
 * GetTraitFilter turns them back into a TraitFilter. Load must run before the editor is used. It
 * loads the list editor, restores the comparison from an existing filter or defaults to Equal, and
 * re-adds the saved record and any nested filter records as links. The chosen comparison also
 * decides whether the record picker is shown.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Model;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel.Filtering;

public class RelationshipFilterControl : TraitFilterControlViewModel
{
    /// <summary>
    /// Key under which the record id is read when a filter value is a JSON object or a dictionary.
    /// </summary>
    public const string RecordIdKey = "id";

    /// <summary>
    /// Starts true so the picker shows before any comparison has been chosen.
    /// </summary>
    private bool _isRelationshipSelectorVisible = true;

    public RelationshipFilterControl(
        IProjectStorage storage,
        RecordTypeTrait recordTypeTrait,
        TraitFilter existingFilter) : base(storage, recordTypeTrait, existingFilter)
    {
        // The record has an empty id and only gives the value editor a record of the right type to
        // work with.
        MutableRecord record = new MutableRecord(string.Empty, recordTypeTrait.RecordType);

        RecordValueEditor editor = new RecordValueEditor(RecordTypeTrait, record, storage, storage.App.Ioc.Get<IAppSettings>(), storage.Logger);

        MutableLinkTraitData value = new MutableLinkTraitData(recordTypeTrait.Trait);

        // The list editor owns the picked links that GetTraitFilter later reads.
        ArrayEditor = new RelationshipListEditor(editor, value);

        // Marked valid up front, so a filter with no record picked yet still counts as valid.
        IsValid = true;
    }

    public bool IsRelationshipSelectorVisible
    {
        get => _isRelationshipSelectorVisible;
        set => SetProperty(ref _isRelationshipSelectorVisible, value);
    }

    public RelationshipListEditor ArrayEditor { get; }

    /// <summary>
    /// ArrayEditor is created in the constructor, so it is disposed here, but only on managed
    /// disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            ArrayEditor.Dispose();
        }
    }

    protected override void SetSelectedComparison(ComparisonTypeViewModel value)
    {
        base.SetSelectedComparison(value);

        // The empty and non-empty checks take no value, so the picker is hidden for them. For
        // example, choosing IsNullOrEmpty hides it and switching back to Equal shows it again.
        IsRelationshipSelectorVisible = value.Comparison != Comparison.IsNullOrEmpty
            && value.Comparison != Comparison.IsNotNullOrEmpty;
    }

    /// <summary>
    /// Equal, NotEqual and the two empty checks are accepted. Ordering, text and range comparisons
    /// are refused, and any other comparison is left to the base class.
    /// </summary>
    protected override bool IsSupportedComparison(Comparison comparison)
    {
        switch (comparison)
        {
            case Comparison.Equal:
            case Comparison.NotEqual:
                return true;
            case Comparison.GreaterThan:
            case Comparison.GreaterThanOrEqual:
            case Comparison.LessThan:
            case Comparison.LessThanOrEqual:
            case Comparison.Contains:
            case Comparison.DoesNotContain:
                return false;
            case Comparison.IsNullOrEmpty:
            case Comparison.IsNotNullOrEmpty:
                return true;
            case Comparison.Between:
                return false;
            default:
                return base.IsSupportedComparison(comparison);
        }
    }

    public override async Task Load()
    {
        await base.Load();

        await ArrayEditor.LoadAsync();
        ArrayEditor.Search.IsSearchAlwaysVisible = true;

        if (ExistingFilter != null)
        {
            SelectComparison(ExistingFilter.Comparison);

            // If the saved value holds no id or the lookup finds no record, loading stops here and
            // the nested filters are not read either.
            if (await GetRelationshipFilterValue(ExistingFilter) is not { } existingRelationship)
            {
                return;
            }

            // The main record goes in first, so it comes out first again as the filter value when
            // GetTraitFilter rebuilds the filter.
            await ArrayEditor.AddLink(existingRelationship.ToViewModel(Storage!));

            if (ExistingFilter.NestedFilters?.Count > 0)
            {
                foreach (TraitFilter filter in ExistingFilter.NestedFilters)
                {
                    // A nested filter whose id resolves to no record is skipped without notice.
                    if (await GetRelationshipFilterValue(filter) is { } nestedRelationship)
                    {
                        await ArrayEditor.AddLink(RecordViewModel.Create(nestedRelationship, Storage!));
                    }
                }
            }
        }
        else
        {
            SelectComparison(Comparison.Equal);
        }
    }

    public override TraitFilter GetTraitFilter()
    {
        // The first linked record's id is the value; each further record matches as an alternative.
        List<RecordViewModel> records = ArrayEditor.Links.Where(l => l.HasSelected).Select(l => l.SelectedRecord).ToList();
        // Links with nothing selected are dropped. For example, with picked records A, B and C
        // (ids a, b, c), this passes a, then the text "A, B, C", then b and c. With none picked,
        // it passes a null id and empty text.
        return CreateTraitFilter(records.FirstOrDefault()?.RecordId,
            string.Join(", ", records.Select(r => r.RecordName)),
            records.Skip(1).Select(r => (object?)r.RecordId));
    }

    /// <summary>
    /// Reads a token of a filter value: the value is the token itself or an object holding it
    /// under the key.
    /// </summary>
    private static Task<string?> GetFilterToken(TraitFilter filter, string key)
    {
        // Cases are tried in order. A null value gives null, and a JObject gives the string under
        // the key. A dictionary gives its entry's text, or null when the key is absent. Any other
        // object gives its own text, so both {"id":"r1"} and "r1" yield "r1". No work is awaited,
        // so the task is already completed.
        return Task.FromResult(filter.Value switch
        {
            null => null,
            JObject obj => obj.Value<string>(key),
            IDictionary<string, object?> values => values.TryGetValue(key, out object? token) ? token?.ToString() : null,
            object value => value.ToString(),
        });
    }

    private async Task<Record?> GetRelationshipFilterValue(TraitFilter existingFilter)
    {
        string? value = await GetFilterToken(existingFilter, RecordIdKey).ConfigureAwait(false);

        // A missing id skips the storage lookup. The lookup itself can still return null for an
        // unknown id.
        return value is null
            ? null
            : await Storage!.LookupAsync<Record>(value)
                .ConfigureAwait(false);
    }
}
