/*
 * Picks a WPF data template for screen geometry view models, building one from a view class chosen
 * by the item's GeometryType the first time that type is seen, and reusing it afterwards. Items
 * that are not ScreenGeometryViewModel fall through to the base selector.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GARRINIX.Geometry; using Galsanex.Data;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;

public class ScreenGeometryDataTemplateSelector : DataTemplateSelector
{
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        if (item is ScreenGeometryViewModel viewModel)
        {
            return SelectTemplate(viewModel);
        }
        return base.SelectTemplate(item, container);
    }

    /// <summary>
    /// Keyed by GeometryType alone, so the runtime type of the first view model seen for a key
    /// becomes that template's DataType.
    /// </summary>
    private readonly Dictionary<GeometryType, DataTemplate> _templates = [];

    private DataTemplate SelectTemplate(IGeometry viewModel)
    {
        if (_templates.ContainsKey(viewModel.GeometryType))
        {
            return _templates[viewModel.GeometryType];
        }

        // The 2D and 3D variants of each shape share one view class; any other geometry type
        // throws instead of returning a template.
        System.Type screenGeometryType = viewModel.GeometryType switch
        {
            GeometryType.Point2D or GeometryType.Point3D => typeof(PointScreenGeometry),
            GeometryType.Line2D or GeometryType.Line3D => typeof(LineScreenGeometry),
            GeometryType.Polygon2D or GeometryType.Polygon3D => typeof(PolygonScreenGeometry),
            _ => throw new ArgumentOutOfRangeException(
                nameof(viewModel.GeometryType),
                $"Unsupported Geometry type {viewModel.GeometryType}")
        };
        var template = new DataTemplate(viewModel.GetType())
        {
            VisualTree = new FrameworkElementFactory(screenGeometryType)
        };
        _templates[viewModel.GeometryType] = template;

        return template;
    }
}
