/*
 * Menu entry that sets its own Logger, then creates a StatusItemsViewModel from the given
 * application and logger and exposes it as Status.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

public class StatusInformationViewModel : MenuItem<object>
{
    public StatusInformationViewModel(object key, string title, AppIcon icon, IApplication app, ILogger logger) : base(null, key, title, icon)
    {
        base.Logger = logger;
        Status = new StatusItemsViewModel(app, logger);
    }

    public StatusItemsViewModel Status { get; }
}
