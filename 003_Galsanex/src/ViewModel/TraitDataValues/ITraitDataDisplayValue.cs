/*
 * A display string for trait data that raises change notifications.
 */
using System.ComponentModel;

namespace Galsanex.ViewModel.TraitDataValues
{
    public interface ITraitDataDisplayValue : INotifyPropertyChanged
    {
        string DisplayValue { get; }
    }
}
