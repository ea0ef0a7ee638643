/*
 * A list of view models with a settable selected item and a logger; the items must derive from
 * ViewModelBase.
 */
using System.Collections.Generic;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

public interface IListViewModel<T> where T : ViewModelBase
{
    T SelectedItem { get; set; }

    IList<T> Items { get; }

    ILogger Logger { get; }
}
