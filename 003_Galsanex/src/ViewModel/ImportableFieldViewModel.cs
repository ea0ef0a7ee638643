/*
 * Wraps an import source field for display, copying its name and type label once when constructed.
 */
using System;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;
public class ImportableFieldViewModel : ViewModelBase
{
    public ImportableFieldViewModel(ImportableField field)
    {
        // A null field throws here, so Field is never null afterwards.
        Field = field ?? throw new ArgumentNullException(nameof(field));
        Name = field.Name;
        DataType = field.GetDataTypeDisplayString();
    }
    public string DataType { get; }
    public ImportableField Field { get; }
    public string Name { get; }
    public override string ToString() => Name;
}
