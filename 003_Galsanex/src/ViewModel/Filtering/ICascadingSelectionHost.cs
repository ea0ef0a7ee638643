/*
 * Owner of a cascading selection tree: supplies a logger and an application handle, and is told
 * through an awaitable callback when an item's selection changes.
 */
using System.Threading.Tasks;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.Filtering;

public interface ICascadingSelectionHost
{
    ILogger Logger { get; }

    IApplication App { get; }

    Task OnSelectionChanged(CascadingSelectionItem changed, SelectionChangedEventArgs args);
}
