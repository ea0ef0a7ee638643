using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using GARRINIX.Geometry;
using Xamarin.Forms;
using Xunit;
using MenuItem = Galsanex.ViewModel.MenuItem;

namespace Galsanex.Tests.Host;

/// <summary>Issue 53, item 2: the style, template details, relationship, record-type picker and record-type pages' own controls.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class Issue53DesignerPagesTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_line_s_and_a_point_s_style_set_on_the_style_page_is_kept_for_its_type_and_drawn_so_on_the_map()
    {
        var forms = new Issue21RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("53 style");
        Point2D[] shape = [new(151.20, -33.85), new(151.21, -33.85), new(151.21, -33.86)];

        // A line: the third colour, 50% opacity where the type offers it, Dashed, width 6, for every line.
        string? color = null;
        var line = await Styled(forms, host, "Line", "53 fence", shape, page =>
        {
            var swatch = Issue18ScreensTests.Descendants(page).OfType<Grid>().Where(g => g.BindingContext is MenuItem { Color: not null } && g.GestureRecognizers.Count > 0).ElementAt(2);
            color = ((MenuItem)swatch.BindingContext).Color;
            Pick<StrokeStyle>(page, "Line style", StrokeStyle.Dashed);
            Issue18ScreensTests.Descendants(page).OfType<Entry>().Single(e => e.Placeholder == "Line width").Text = "6";
            return swatch;
        });
        Assert.Equal((color, StrokeStyle.Dashed, 6d), (line.StyleData!.Color, line.LineStyle, line.StrokeThickness));

        // An area: 50% opacity.
        var area = await Styled(forms, host, "Area", "53 paddock", shape, page =>
        {
            Issue18ScreensTests.Descendants(page).OfType<Entry>().Single(e => e.Placeholder == "Opacity (%)").Text = "50";
            return null;
        });
        Assert.Equal(0.5, area.StyleData!.Opacity!.Value);

        // A point: a square shape, extra large.
        var point = await Styled(forms, host, "Point", "53 gate", [shape[2]], page =>
        {
            Pick<SymbolType>(page, "Symbol", SymbolType.SimpleShape);
            Pick<SimpleShapeType>(page, "Shape", SimpleShapeType.Square);
            Pick<ScaleSizeOption>(page, "Size", ScaleSizeOption.ExtraLarge);
            return null;
        });
        Assert.Equal(((int)SimpleShapeType.Square.ToAppIcon(), ScaleSizeOption.ExtraLarge.ToScaleRatio()), (point.StyleData!.Icon, point.Scale));

        // Kept as each type's style.
        var types = (await host.MapViewModel!.Map.Storage.GetRootRecordTypes()).ToDictionary(t => t.Name);
        Assert.Equal((color, (int?)1, (double?)6), (types["Line"].Style!.Color, types["Line"].Style!.LineStyle, types["Line"].Style!.StrokeThickness));
        Assert.Equal(0.5, types["Area"].Style!.Opacity!.Value);
        Assert.Equal((int)SimpleShapeType.Square.ToAppIcon(), types["Point"].Style!.Icon);
        await app.BackToHome();
    }

    /// <summary>
    /// A shape captured on the map; on its form the style button; on the style page what <paramref name="set"/> sets
    /// (it may return a colour swatch to tap), Apply to all ticked, OK; the record saved: its geometry on the map.
    /// </summary>
    private async Task<RecordScreenGeometry> Styled(Issue21RecordFormTests forms, WorkspaceHostViewModel host, string type, string name, Point2D[] shape, Func<Page, View?> set)
    {
        var edit = await forms.CaptureOnMap(host, type, shape);
        await app.OnMainThread(() => edit.ShowStyleSelectorCommand!.ExecuteAsync(null));
        await app.WaitForScreen<EditStyleViewModel>();
        var page = await app.TopPage();
        var swatch = await app.OnMainThread(() => Task.FromResult(set(page)));
        if (swatch != null)
        {
            await app.Tap(swatch);
        }
        await app.OnMainThread(() =>
        {
            Issue18ScreensTests.Descendants(page).OfType<CheckBox>().First().IsChecked = true;
            return Task.CompletedTask;
        });
        await app.WaitUntil(() => ((EditStyleViewModel)page.BindingContext).ApplyAllSelected, "Apply to all ticked");
        await app.Tap(Issue18ScreensTests.Descendants(page).OfType<Button>().Single(b => b.Text == "OK"));
        await app.WaitForScreen<EditRecordViewModel>();
        await forms.SaveAs(edit, name);
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();
        var map = host.MapViewModel!.Map;
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Any(g => g.Data?.Name == name), name + " on the map");
        return map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Single(g => g.Data?.Name == name);
    }

    /// <summary>A picker's choice, as a user's pick sets it.</summary>
    private static void Pick<T>(Page page, string title, T key)
    {
        var picker = Issue18ScreensTests.Descendants(page).OfType<Picker>().Single(p => p.Title == title);
        picker.SelectedItem = picker.ItemsSource.Cast<MenuItem<T>>().Single(i => Equals(i.Key, key));
    }
}
