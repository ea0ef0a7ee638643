/*
 * Wraps one Comparison value for display, with a name taken from the comparison's ToDisplayName
 * when constructed; the name stays settable and raises change notifications.
 */
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;

namespace Galsanex.ViewModel.Filtering;

public class ComparisonTypeViewModel : ViewModelBase
{
    private string _displayName;
    
    public ComparisonTypeViewModel(Comparison comparison)
    {
        Comparison = comparison;
        DisplayName = comparison.ToDisplayName();
    }
    
    public Comparison Comparison { get; }
    
    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }
}
