/*
 * Placeholder editor shown when no trait is selected: it holds a false boolean value, offers one
 * Save action key that runs the parent record's save command, and reports no value, no raw value
 * and no record data, while committing does nothing.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues.Editors;
using MutableBoolTraitData = Galsanex.Storage.Model.Mutable.MutableBoolTraitData;
using System.Windows.Input;

namespace Galsanex.ViewModel;

/// <inheritdoc />
public class NoSelectionTraitDataEditor : TraitDataEditor
{
    private readonly NoSelectionTrait _host;

    /// <summary>
    /// The base editor is given a false bool trait data built on the host's placeholder trait, and
    /// nothing here changes it.
    /// </summary>
    public NoSelectionTraitDataEditor(NoSelectionTrait host) : base(host, new MutableBoolTraitData(host.Trait, null, false), host.Logger)
    {
        _host = host;
        ActionKeys = [new MenuItem(OnSaveAction, StringResources.Save, AppIcon.Save)];
        // There is no value to clear, since HasValue is always false.
        CanClear = false;
    }

    /// <inheritdoc />
    public override bool HasValue => false;

    async private Task OnSaveAction(MenuItem obj)
    {
        await _host.Parent.SaveCommand.ExecuteAsync();
    }

    /// <inheritdoc />
    protected override Galsanex.Storage.Model.RecordData GetRecordData() => null;

    /// <inheritdoc />
    public override object GetRawValue()
    {
        return null;
    }

    /// <inheritdoc />
    public override Task Commit()
    {
        return Task.FromResult(this);
    }

    /// <inheritdoc />
    protected internal override bool CommitToTraitData()
    {
        return false;
    }
}
