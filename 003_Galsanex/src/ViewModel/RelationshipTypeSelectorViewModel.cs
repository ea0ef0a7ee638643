/*
 * Backs a dialog that asks whether to find an existing record or create a new one. Each choice
 * writes its answer into the owning message's FindExisting flag and then hides the dialog. Close
 * hides it without touching the flag.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

public class RelationshipTypeSelectorViewModel : ScreenViewModel<RelationshipTypeSelectorMessage>
{
    #region Fields

    /// <summary>
    /// Each command is created on first access and reused after that.
    /// </summary>
    private AsyncRelayCommand? _closeCommand;
    private AsyncRelayCommand? _createNewCommand;
    private AsyncRelayCommand? _findExistingCommand;

    #endregion Fields
    #region Properties

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    public AsyncRelayCommand CreateNewCommand => _createNewCommand ??= new AsyncRelayCommand(CreateNew);

    public AsyncRelayCommand FindExistingCommand => _findExistingCommand ??= new AsyncRelayCommand(FindExisting);

    #endregion Properties
    #region Methods

    private Task FindExisting()
    {
        Message.FindExisting = true;
        return Close();
    }

    private Task CreateNew()
    {
        Message.FindExisting = false;
        return Close();
    }

    private async Task Close()
    {
        await Message.TryHide().ConfigureAwait(false);
    }

    #endregion Methods
}
