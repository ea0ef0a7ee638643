/*
 * Describes a map view element that shows a screen geometry view model. It is called back when the
 * view model, any of its properties or its geometry changes.
 */
using System.ComponentModel;
using System.Windows;
using GARRINIX.Geometry; using Galsanex.Data;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;

public interface IScreenGeometryView
{
    MapView MapView { get; }

    FrameworkElement Self { get; }

    ScreenGeometryViewModel? ViewModel { get; }

    void OnViewModelChanged();

    void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e);

    void OnGeometryChanged(IGeometry? currentGeometry);
}
