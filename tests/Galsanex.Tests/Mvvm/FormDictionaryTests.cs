/*
 * Checks that FormOverlayData's indexer looks inside each row of a FormDictionary and returns the
 * item instance held by the second row.
 */
using Mvvm.Core.ViewModel.FormOverlay;
using Xunit;

namespace Galsanex.Tests.Mvvm;

public class FormDictionaryTests
{
    [Fact]
    public void A_key_in_the_second_row_of_a_form_is_found_through_the_overlay_data()
    {
        var east = new StringFormItem("east", "Easting");
        var form = new FormDictionary
        {
            new SingleLineFormItem("row1", new Dictionary<string, FormItem> { ["north"] = new StringFormItem("north", "Northing") }),
            new SingleLineFormItem("row2", new Dictionary<string, FormItem> { ["east"] = east })
        };

        // Assert.Same requires the same reference, not an equal copy.
        Assert.Same(east, new FormOverlayData(form)["east"]);
    }
}
