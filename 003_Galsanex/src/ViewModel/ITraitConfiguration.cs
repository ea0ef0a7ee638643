/*
 * Configures one mutable trait on a record type: its editable name, description, abbreviation,
 * export name and required flag, its edit controls, template storage and validity. A trait can be
 * shared by several record type traits; the edit mode records whether changes apply to this form
 * only or to all forms. The user can be asked to pick that mode, or the trait can be unshared.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;

namespace Galsanex.ViewModel;

public interface ITraitConfiguration : INotifyPropertyChanged
{
    MutableTrait Trait { get; }

    MutableRecordTypeTrait RecordTypeTrait { get; }

    RecordType RecordType { get; }

    IEnumerable<EditControlViewModel> EditControls { get; }

    ITemplateStorage Storage { get; }

    IApplication App { get; }

    string Name { get; set; }

    string Description { get; set; }

    string Abbreviation { get; set; }

    string ExportName { get; set; }

    bool ShowAdvancedDesignFeatures { get; }

    bool Required { get; set; }

    void InvalidateCommands();

    TraitEditMode EditMode { get; }

    bool IsSharedTrait { get; }

    IReadOnlyCollection<RecordTypeTrait> SharedRecordTypeTraits { get; }

    bool IsValid { get; }

    Task PromptUserForEditModeSaveDecision();

    Task UnshareTrait();
}
