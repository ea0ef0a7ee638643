using DorneBex.Core.IO; using Galsanex.Services;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.Configuration;

/// <summary>
/// Interface for interacting with the Configuration Page stack of ViewModels and providing some information about those
/// ViewModels to the child views
/// </summary>
public interface IConfigurationsPageNavigator
{
    /// <summary>
    /// Handle to the IApplication
    /// </summary>
    IApplication Application { get; }

    /// <summary>
    /// Handle to the current App Settings
    /// </summary>
    IAppSettings AppSettings { get; }

    /// <summary>
    /// The Configurations Page currently on top of the stack
    /// </summary>
    ConfigurationsPageViewModel CurrentConfigurationsPage { get; }

    /// <summary>
    /// Property defined on the configuration to determine its ability to save
    /// </summary>
    bool HasChanges { get; }

    /// <summary>
    /// Location handling means to triggering updates
    /// </summary>
    ILocations Locations { get; }

    /// <summary>
    /// Means to log exceptions
    /// </summary>
    ILogger Logger { get; }

    /// <summary>
    /// Runs the save; its availability follows HasChanges.
    /// </summary>
    AsyncRelayCommand SaveCommand { get; }

    /// <summary>
    /// Nav Method. Pushes a new Configurations Page onto the stack
    /// </summary>
    /// <param name="configurationsPage"></param>
    Task PushConfigurationPage(ConfigurationsPageViewModel configurationsPage);

    /// <summary>
    /// Nav Method. Pops the last Configurations Page off the stack and eventually kills the configurations page
    /// if in the right context
    /// </summary>
    /// <returns></returns>
    Task<ConfigurationsPageViewModel> PopConfigurationPage();

    /// <summary>
    /// Evaluates the stored children if they have changes and updates the "HasChanges"
    /// property accordingly. 
    /// </summary>
    void InvalidateHasChanges();

    /// <summary>
    /// Analytics reporting for configuration pages.
    /// </summary>
    IAnalytics Analytics { get; }

    /// <summary>
    /// Screen message that opened this configuration stack.
    /// </summary>
    IScreenChangeMessage Message { get; }
}
