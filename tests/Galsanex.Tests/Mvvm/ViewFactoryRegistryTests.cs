using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Xunit;

namespace Galsanex.Tests.Mvvm;

/// <summary>
/// The desktop's view registerer keys two views by a view-model interface (IProgressViewModel -> ProgressView,
/// ITextListItemEditor -> StringTraitDataView). The WPF views can't be loaded here, so the pairings are made
/// with plain views, through the factory's Register as the registerer makes them.
/// </summary>
public class ViewFactoryRegistryTests
{
    private sealed class ProgressView : IView { public object DataContext { get; set; } = null!; }

    private sealed class StringTraitDataView : IView { public object DataContext { get; set; } = null!; }

    [Fact]
    public void View_models_registered_by_their_interface_get_the_view_registered_for_it_not_one_found_by_name()
    {
        var factory = new ViewFactory(null!, null!);
        factory.Register<IProgressViewModel, ProgressView>();
        factory.Register<ITextListItemEditor, StringTraitDataView>();

        Assert.IsType<ProgressView>(factory.GetViewForViewModel<ProgressNotifierViewModel>());
        Assert.IsType<ProgressView>(factory.GetViewForViewModel<ProgressViewModel>());
        Assert.IsType<StringTraitDataView>(factory.GetViewForViewModel<StringTraitDataEditor>());
        Assert.IsType<StringTraitDataView>(factory.GetViewForViewModel<Galsanex.ViewModel.PickListItem>());
    }
}
