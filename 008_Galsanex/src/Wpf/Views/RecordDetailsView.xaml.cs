/*
 * Code-behind for the record details layout. It caps the trait data scroll area's height from the
 * current size and exposes the background border's brush and padding. It builds the
 * GeoSpatialRecordDetails panel lazily, the first time its border is shown. If the record details
 * view model is still loading and has no geospatial traits yet, creation waits for a Loaded or
 * GeoTraitsMapViewModel change, and that wait is dropped when this view's visibility changes.
 */
using System;
using System.Windows;
using System.Windows.Media.TextFormatting;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.Native;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for RecordDetailsView.xaml
/// </summary>
public partial class RecordDetailsView
{
    public RecordDetailsView()
    {
        InitializeComponent();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Wide layout when width plus 220 exceeds height and width is over 600. Example: a 1000 by
        // 700 view with the main window 1100 high gives 1100 / 2.75 = 400, inside 215..480, so
        // MaxHeight is 400. The narrow branch would give 1100 / 2 = 550, inside 360..680.
        if(ActualWidth + 220 > ActualHeight && ActualWidth > 600)
        {
            TraitDataScrollViewer.MaxHeight = Math.Min(Math.Max(215,MainWindow.Main.ActualHeight / 2.75),480);
        }
        else
        {
            TraitDataScrollViewer.MaxHeight = Math.Min(Math.Max(360,MainWindow.Main.ActualHeight / 2),680);
        }
    }
    
    public  System.Windows.Media.Brush BackgroundBrush
    {
        get => BackgroundBorder.Background;
        set => BackgroundBorder.Background = value;
    }

    public System.Windows.Thickness BackgroundPadding
    {
        get => BackgroundBorder.Padding;
        set => BackgroundBorder.Padding = value;
    }

    #region GeoSpatial Details Panel

    private void OnGeoSpatialDetailsVisibilityChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Acts only while the border is really shown and still empty, so this path builds the
        // panel at most once.
        if(GeoSpatialDetailsBorder.IsVisible && GeoSpatialDetailsBorder.Child == null && GeoSpatialDetailsBorder.Visibility == System.Windows.Visibility.Visible)
        {
            var viewModel = DataContext as RecordDetailsScreenViewModel;
            // With no traits the panel is not built, and a view model not yet loaded is watched so
            // the panel can appear later. A DataContext of another type skips this check and
            // builds the panel at once.
            if(viewModel != null && (viewModel.GeospatialTraits == null || viewModel.GeospatialTraits?.Count == 0))
            {
                if (viewModel.Loading || !viewModel.Loaded)
                {
                    viewModel.PropertyChanged += OnViewModelPropertyChanged;
                    IsVisibleChanged += OnVisibilityChanged;
                }
                return;
            }
            
            GeoSpatialDetailsBorder.Child = new GeoSpatialRecordDetails();
        }
    }

    private void OnVisibilityChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is RecordDetailsScreenViewModel rdc)
        {
            // Drops a pending wait for traits once this view is shown or hidden again.
            rdc.PropertyChanged -= OnViewModelPropertyChanged;
        }
        IsVisibleChanged -= OnVisibilityChanged;
    }

    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Loaded and GeoTraitsMapViewModel changes count. The handler then unsubscribes
        // itself, so it acts on at most one such change.
        if(!e.PropertyName.Equals(nameof(RecordDetailsScreenViewModel.GeoTraitsMapViewModel)) && 
           !e.PropertyName.Equals(nameof(RecordDetailsScreenViewModel.Loaded)))
        {
            return;
        }
        
        var viewModel = sender as RecordDetailsScreenViewModel;
        if (viewModel != null)
        {
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            
            if(viewModel.GeospatialTraits?.Count > 0)
            {
                // Creation runs on the UI thread whatever thread raised the event. The inner null
                // check avoids a second panel if one was already built.
                Dispatcher.Invoke(() =>
                {
                    if (GeoSpatialDetailsBorder.Child == null)
                    {
                        GeoSpatialDetailsBorder.Child = new GeoSpatialRecordDetails();
                    }
                });
            } 
        }
    }

    #endregion
}
