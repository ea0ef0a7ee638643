/*
 * Turns a MeasureTool into what a XAML binding shows for it: the parameter "Icon" yields an
 * AppIcon, "Hint" yields the tool's hint text, and any other parameter, or none, yields its name
 * from the string resources. A bound value that is not a MeasureTool converts to null.
 */
namespace Galsanex.Wpf.Views.MapViews;

using System;
using System.Globalization;
using System.Windows.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.ViewModel.Map.Measuring;

/// <summary>Resolves each measure kind's display name, or by parameter its icon or hint, so the XAML shows tool names without carrying the Measure* keys.</summary>
public sealed class MeasureToolConverter : IValueConverter
{
    /// <summary>
    /// Parameter matching is exact and case-sensitive, so "icon" or a non-string parameter falls
    /// through to the name.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not MeasureTool tool ? null : (parameter as string) switch
    {
        "Icon" => IconFor(tool),
        "Hint" => HintFor(tool),
        _ => NameFor(tool),
    };

    /// <summary>
    /// Only one-way bindings work here, because any write back from the target throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();

    /// <summary>
    /// A tool value outside the four named cases gets the Close icon, not null.
    /// </summary>
    private static AppIcon IconFor(MeasureTool tool) => tool switch
    {
        MeasureTool.Distance => AppIcon.Ruler,
        MeasureTool.Circle => AppIcon.Compass,
        MeasureTool.Polygon => AppIcon.Ngon,
        MeasureTool.Path => AppIcon.Path,
        _ => AppIcon.Close,
    };

    /// <summary>
    /// A tool value outside the four named cases gives an empty string, as it also does in HintFor.
    /// </summary>
    private static string NameFor(MeasureTool tool) => tool switch
    {
        MeasureTool.Distance => Galsanex.Properties.StringResources.MeasureToolDistance,
        MeasureTool.Circle => Galsanex.Properties.StringResources.MeasureToolCircle,
        MeasureTool.Polygon => Galsanex.Properties.StringResources.MeasureToolPolygon,
        MeasureTool.Path => Galsanex.Properties.StringResources.MeasureToolPath,
        _ => string.Empty,
    };

    private static string HintFor(MeasureTool tool) => tool switch
    {
        MeasureTool.Distance => Galsanex.Properties.StringResources.MeasureHintDistance,
        MeasureTool.Circle => Galsanex.Properties.StringResources.MeasureHintCircle,
        MeasureTool.Polygon => Galsanex.Properties.StringResources.MeasureHintPolygon,
        MeasureTool.Path => Galsanex.Properties.StringResources.MeasureHintPath,
        _ => string.Empty,
    };
}
