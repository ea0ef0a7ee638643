/*
 * Offers two commands, one for quick import and one for advanced import.
 */
using System.Windows.Input;

namespace Galsanex.ViewModel;

public interface IQuickSelectImport
{
    ICommand AdvancedImportCommand { get; }

    ICommand QuickImportCommand { get; }
}
