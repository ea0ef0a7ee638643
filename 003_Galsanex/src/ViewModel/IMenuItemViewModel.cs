/*
 * A view model over menu items of type T that is told which item was selected and can be
 * invalidated.
 */
using System.ComponentModel;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel;

public interface IMenuItemViewModel<T> : INotifyPropertyChanged where T : IMenuItem
{
    IApplication App { get; }

    void OnItemSelect(T selected);

    void Invalidate();
}
