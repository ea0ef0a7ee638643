/*
 * Holds selectable colors as menu items with a settable selection, and adds a custom color,
 * returning its new item.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Galsanex.ViewModel;

public interface ISelectableColorHost : INotifyPropertyChanged
{
    IList<MenuItem> SelectableColors { get; }

    MenuItem SelectedColor { get; set; }

    MenuItem AddCustomColor(string color);
}
