using System.ComponentModel;
using DorneBex.Mvvm;

namespace Galsanex.ViewModel;

/// <summary>
/// Host that reacts when an item is picked; Invalidate refreshes the state it shows.
/// </summary>
public interface IMenuItemViewModel<T> : INotifyPropertyChanged where T : IMenuItem
{
    IApplication App { get; }

    void OnItemSelect(T selected);

    void Invalidate();
}
