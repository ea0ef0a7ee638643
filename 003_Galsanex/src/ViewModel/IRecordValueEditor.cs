/*
 * Edits one trait's value on a mutable record. It is a menu item keyed by its RecordTypeTrait and
 * tied back to its record editor, with next and previous commands, the services, storage and
 * settings it draws on, the trait data editor, and flags for required, description, loading and
 * conditional hiding.
 */
using System.Windows.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel;

public interface IRecordValueEditor : IMenuItem<RecordTypeTrait>
{
    ICommand NextCommand { get; }

    ICommand PreviousCommand { get; }

    IRecordEditor RecordEditor { get; }

    ILogger Logger { get; }

    IApplication App { get; }

    IAppSettings AppSettings { get; }

    IProjectStorage Storage { get; }

    IAppServiceContainer Services { get; }

    RecordTypeTrait RecordTypeTrait { get; }

    MutableRecord Record { get; }

    Trait Trait { get; }

    TraitDataEditor TraitData { get; }

    bool Required { get; }

    bool ShowDescription { get; }

    string FieldDescription { get; }

    bool IsLoading { get; }

    bool IsConditionallyHidden { get; }
}
