/*
 * A view model for the roles help screen whose only command closes the screen by asking its screen
 * message to hide it.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

public class RolesHelpViewModel : ScreenViewModel<RolesHelpMessage>
{
    #region Commands

    private AsyncRelayCommand _closeCommand;

    /// <summary>
    /// The command is created on first read and the same instance is returned afterwards.
    /// </summary>
    public AsyncRelayCommand CloseCommand =>
        _closeCommand ??= new AsyncRelayCommand(Close);

    private Task Close()
    {
        return Message.TryHide();
    }

    #endregion

}
