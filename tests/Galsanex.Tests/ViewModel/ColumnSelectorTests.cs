/*
 * Checks that toggling a field's children in the column selector tree hides that field's siblings,
 * and that toggling again shows them.
 */
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// The column selector's tree of fields, as a field's children are shown and hidden.
    /// </summary>
    public class ColumnSelectorTests
    {
        [Fact]
        public async Task Expanding_a_field_hides_its_siblings_and_collapsing_shows_them_again()
        {
            var form = new TraitColumnViewModel(null, null, NullLogger.Instance, name: "Wells");
            // Location is given an empty child list, while Depth gets none; Form.Children is set
            // only after both exist, since each takes Form as its parent.
            var location = new TraitColumnViewModel(null, null, NullLogger.Instance, form, name: "Location") { Children = [] };
            var depth = new TraitColumnViewModel(null, null, NullLogger.Instance, form, name: "Depth");
            form.Children = [location, depth];

            await location.ToggleChildrenCommand.ExecuteAsync(null);
            Assert.True(location.ShowChildren);
            Assert.False(depth.IsVisible);

            // Toggling the same command a second time reverses the first.
            await location.ToggleChildrenCommand.ExecuteAsync(null);
            Assert.True(depth.IsVisible);
        }
    }
}
