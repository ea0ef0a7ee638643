using System;
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.ViewModels;

/// <summary>
/// The icon picker opened through its route, whose message carries no icon list.
/// </summary>
public class IconPickerTests
{
    [Fact]
    public async Task The_picker_opened_by_its_route_appears_with_its_categories_and_no_icons()
    {
        var viewModel = new IconPickerViewModel();

        await viewModel.OnAppeared(IconPickerMessage.Create(new Uri("IconPicker", UriKind.Relative)));

        Assert.Empty(viewModel.SelectableIcons!);
        Assert.NotEmpty(viewModel.AllCategories!);
    }
}
