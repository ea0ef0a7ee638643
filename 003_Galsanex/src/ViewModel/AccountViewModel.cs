using System;
using System.Threading.Tasks;
using DynamicData.Binding;
using Galsanex.Ioc;
using Galsanex.Storage;
using Galsanex.Subscription;
using Mvvm.Core;
using Mvvm.Core.ViewModel;

namespace Galsanex.Messages.Projects;

/// <summary>
/// The members of a project and their roles, shown as a screen of its own by the project's
/// "manage access" entry.
/// </summary>
public class AccountViewModel : ScreenViewModel<ScreenChangeMessage<AccountViewModel>>
{
    private ObservableCollectionExtended<IProjectUser> _members = new();

    /// <param name="requestScreenChange">Shows another screen from this one.</param>
    public AccountViewModel(Func<ScreenChangeMessage, Task> requestScreenChange, IPlatformServices platformServices,
        LocalStorageInfo storageInfo, IAccountManager accountManager)
    {
        RequestScreenChange = requestScreenChange;
        PlatformServices = platformServices;
        StorageInfo = storageInfo;
        AccountManager = accountManager;
    }

    public Func<ScreenChangeMessage, Task> RequestScreenChange { get; }

    public IPlatformServices PlatformServices { get; }

    /// <summary>
    /// The project whose members are shown.
    /// </summary>
    public LocalStorageInfo StorageInfo { get; }

    public IAccountManager AccountManager { get; }

    /// <summary>
    /// The members of the project; the caller may fill it before the screen is shown.
    /// </summary>
    public ObservableCollectionExtended<IProjectUser> Members
    {
        get => _members;
        set => SetProperty(ref _members, value);
    }
}
