/*
 * Abstract base for entries on a configurations page: each entry supplies a display name and may
 * supply a description, with an optional logger.
 */
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.Configuration;

public abstract class ConfigurationItem : ViewModelBase
{
    protected ConfigurationItem()
    {
    }

    protected ConfigurationItem(ILogger logger) : base(logger)
    {
    }

    public abstract string? Description { get; }
    
    public abstract string DisplayName { get; }
}
