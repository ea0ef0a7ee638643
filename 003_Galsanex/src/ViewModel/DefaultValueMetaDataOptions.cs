/*
 * Edits a trait's default value: a literal value, a strategy picked from a list, an auto-sequence
 * flag and a stored sequence number. The constructor reads the stored default from the trait's
 * metadata and preselects a strategy. OnLoadForEdit loads the sequence number and keeps a copy for
 * HasChanges. HasChanges compares the normalized metadata built from the current inputs with the
 * normalized stored metadata. CommitChanges writes that metadata to either the trait or its
 * record-type link, depending on the edit mode. AfterSave writes the sequence number to storage.
 */
using System.ComponentModel;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Galsanex.Properties;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel;

public class DefaultValueMetaDataOptions : EditControlViewModel
{
    private string? _defaultValue;

    protected DefaultValueMetaData? DefaultMetaData { get; }

    public string? DefaultValue
    {
        get => _defaultValue;
        set => SetProperty(ref _defaultValue, value);
    }

    public override bool HasChanges =>
        _originalSequenceNumber != SequenceNumber ||
        !Equals(NormalizeDefault(GetDefaultMetaData()), NormalizeDefault(DefaultMetaData));
    
    /// <summary>
    /// Reduces metadata to a canonical form so that "nothing set" always compares equal to null. An
    /// empty string, a false or null AutoSequence and the User strategy each become null. For
    /// example, {DefaultValue = "", AutoSequence = false, Strategy = User} normalizes to null, so
    /// HasChanges sees no difference from a stored null.
    /// </summary>
    private static DefaultValueMetaData? NormalizeDefault(DefaultValueMetaData? meta)
    {
        if (meta == null)
            return null;

        var defaultValue = meta.DefaultValue is string s && string.IsNullOrEmpty(s) ? null : meta.DefaultValue;
        var autoSeq = meta.AutoSequence == true ? true : (bool?)null;
        var strategy = meta.Strategy is DefaultValueStrategy.User ? null : meta.Strategy;

        if (defaultValue == null && autoSeq != true && strategy == null)
            return null;

        // The copy keeps every other member and replaces only the three normalized ones, so the
        // Equals call in HasChanges compares by value.
        return meta with { DefaultValue = defaultValue, AutoSequence = autoSeq, Strategy = strategy};
    }
    
    public DefaultValueMetaDataOptions(ITraitConfiguration record, IEnumerable<DefaultValueStrategy> strategies)
        : base(record, StringResources.DefaultValueHeader)
    {
       var current = Trait.MetaData?.DefaultValue;
       // The stored default, which HasChanges compares the edited one with.
       DefaultMetaData = current;

        // The "on new" entry has a null strategy and always comes first; the strategies passed in
        // follow it in their given order.
        var list = new List<DefaultValueStrategyViewModel> { new(null, StringResources.DefaultValueStrategy_OnNew, StringResources.DefaultValueStrategy_Description_OnNew) };
        list.AddRange(strategies.Select(s => new DefaultValueStrategyViewModel(s, s.GetDisplayName(), s.GetDescription())));

        SelectableStrategies = list;
        // Without a stored default nothing matches, and the "on new" entry is selected.
        SelectedStrategy = SelectableStrategies.FirstOrDefault(MatchesDefaultStrategy)
                           ?? SelectableStrategies.First(x => x.Strategy == null);

        if (current == null)
            return;

        // An auto-sequenced default selects the User entry when the strategies passed in offer it;
        // otherwise the entry chosen above stays (the "on new" one when nothing matched).
        if (current.AutoSequence == true)
        {
            UseSequenceNumber = true;
            SelectedStrategy = list.FirstOrDefault(x => x.Strategy is DefaultValueStrategy.User) ?? SelectedStrategy;
        }
        else if (current.Strategy is { } s and not DefaultValueStrategy.User)
        {
            // A stored strategy missing from the list passed in leaves the earlier selection in
            // place.
            var entry = list.FirstOrDefault(x => x.Strategy == s);
            if (entry is not null)
                SelectedStrategy = entry;
        }

        // The stored value, whatever its type, is shown as text.
        DefaultValue = current.DefaultValue?.ToString() ?? DefaultMetaData?.DefaultValue?.ToString();
    }

    /// <summary>
    /// One selectable strategy entry; a null Strategy marks the "on new" choice.
    /// </summary>
    public class DefaultValueStrategyViewModel(DefaultValueStrategy? strategy, string displayName, string description)
    {
        public string Description { get; } = description;
        public string DisplayName { get; } = displayName;
        public DefaultValueStrategy? Strategy { get; } = strategy;
    }

    public IReadOnlyList<DefaultValueStrategyViewModel> SelectableStrategies { get; }

    public virtual DefaultValueStrategyViewModel? SelectedStrategy
    {
        get => _selectedStrategy;
        set => SetProperty(ref _selectedStrategy, value);
    }

    /// <summary>
    /// A stored null Strategy is compared as the enum's default value, and a nullable null never
    /// equals a value. So the "on new" entry never matches here and is reached only through the
    /// fallback in the constructor.
    /// </summary>
    private bool MatchesDefaultStrategy(DefaultValueStrategyViewModel s)
    {
        return DefaultMetaData is not null && s.Strategy == DefaultMetaData.Strategy.GetValueOrDefault();
    }

    public long? SequenceNumber
    {
        get => _sequenceNumber;
        set => SetProperty(ref _sequenceNumber, value);
    }

    public bool UseSequenceNumber
    {
        get => _useSequenceNumber;
        set => SetProperty(ref _useSequenceNumber, value);
    }

    private DefaultValueStrategyViewModel? _selectedStrategy;
    private long? _sequenceNumber;
    private bool _useSequenceNumber;
    private long? _originalSequenceNumber;

    public override async Task OnLoadForEdit()
    {
        await base.OnLoadForEdit();

        // This yields null when no sequence row exists. The original value is kept so that
        // HasChanges can detect an edit.
        var seq = await SequenceNumberData.Get(Parent.RecordTypeTrait.ToImmutableObject(), Parent.Storage);
        SequenceNumber = _originalSequenceNumber = seq?.Value;
    }

    public override async Task AfterSave()
    {
        await base.AfterSave();
        await UpdateStoredSequenceNumber();
    }

    public override async Task CommitChanges()
    {
        // The metadata is built before DetermineEditMode, which may prompt the user.
        var currentDefaultsMetaData = GetDefaultMetaData();

        // Passing false means a shared trait is never unshared by this edit.
        var mode = await DetermineEditMode(false);

        // Note that the Galsanex client doesn't provide the ability to seed a value for unshared traits
        if (mode == TraitEditMode.ApplyToAllForms)
        {
            // When the default is saved on the trait, the record-type override is cleared so that
            // it cannot shadow the shared value.
            Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with { DefaultValue = currentDefaultsMetaData };
            RecordTypeTrait.MetaData = (RecordTypeTrait.MetaData ?? new RecordTypeTraitMetaData()) with 
            {
                DefaultValue = null
            };
        }
        else
        {
            if (currentDefaultsMetaData is null && NormalizeDefault(Trait.MetaData?.DefaultValue) is not null)
                currentDefaultsMetaData = new DefaultValueMetaData
                {
                    // HACK: TraitCommon.MetaData has changes ignored because the client does not recognize this as an
                    // override, so we have to set the strategy to something to remove the default value
                    Strategy = DefaultValueStrategy.User
                };
            
            RecordTypeTrait.MetaData = (RecordTypeTrait.MetaData ?? new RecordTypeTraitMetaData()) with 
            {
                DefaultValue = currentDefaultsMetaData
            };
        }
    }

    /// <summary>
    /// Uses the record-type trait's Original when it exists, otherwise a snapshot. With no row and
    /// no value, nothing happens; with no row, a row is inserted; with a value, the existing row is
    /// updated.
    /// </summary>
    private async Task UpdateStoredSequenceNumber()
    {
        var recordTypeTrait = Parent.RecordTypeTrait.Original ?? Parent.RecordTypeTrait.ToImmutableObject();
        var existing = await SequenceNumberData.Get(recordTypeTrait, Parent.Storage);

        // We can do this outside of transaction scope because nobody is syncing during EditProject
        if (existing is null)
        {
            if (!SequenceNumber.HasValue) return;
            existing = new SequenceNumberData(SequenceNumber.Value, recordTypeTrait);
            await existing.Insert(Storage);
        }
        else if (SequenceNumber.HasValue)
        {
            await existing.Set(SequenceNumber.Value);
        }
        else
        {
            // User cleared? remove row
            await Storage.Delete(existing.Data);
        }
    }

    /// <summary>
    /// Returns null when nothing is chosen: no text, no sequence, and the "on new" or User
    /// strategy. An empty string is not null and passes through here, and NormalizeDefault handles
    /// it later. For example, "5" with "on new" gives {DefaultValue = "5", AutoSequence = null,
    /// Strategy = null}.
    /// </summary>
    private DefaultValueMetaData? GetDefaultMetaData()
    {
        if (DefaultValue == null && UseSequenceNumber == false && SelectedStrategy?.Strategy is null or DefaultValueStrategy.User) return null;

        var meta = new DefaultValueMetaData
        {
            DefaultValue = GetDefaultValue(),
            AutoSequence = UseSequenceNumber ? true : null,
            Strategy = SelectedStrategy?.Strategy
        };
        
        return meta;
    }

    /// <summary>
    /// Overridable so that subclasses can supply a value other than the raw text.
    /// </summary>
    protected virtual object? GetDefaultValue()
    {
        return DefaultValue;
    }
}
