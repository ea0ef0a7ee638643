using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;

/// <summary>
/// Manages rendering a label to the map view's screen geometry panel
/// as opposed to be included directly as part of the object. It performs this with the aid of
/// a <see cref="ScreenGeometryViewFactory"/> producing the label view, and manages the
/// lifespan of the label view independently of itself.
/// </summary>
/// <typeparam name="T"></typeparam>
public class IndependentLabelScreenGeometryHelper<T> : ScreenGeometryViewHelper<T>
    where T : FrameworkElement, IScreenGeometryView
{
    private readonly ScreenGeometryViewFactory _factory;

    public IndependentLabelScreenGeometryHelper(T parent, ScreenGeometryViewFactory factory) : base(parent)
    {
        _factory = factory;
    }

    /// <summary>
    /// The label follows the view model, so a new DataContext or a recycled element re-evaluates
    /// it.
    /// </summary>
    protected override void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        base.OnDataContextChanged(sender, e);
        InvalidateLabelGeometry();
    }

    protected override void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        base.OnViewModelPropertyChanged(sender, e);
        if (e.PropertyName == nameof(ViewModel.ShowLabel) || e.PropertyName == nameof(ViewModel.IsVisible))
        {
            InvalidateLabelGeometry();
        }
    }

    /// <summary>
    /// Add or remove the label's screen geometry, since our labels are drawn separately, explicitly.
    /// </summary>
    private void InvalidateLabelGeometry()
    {
        // The label is shown only when the view model supports independent labels, is visible,
        // ShowLabel is set and a label view model exists; otherwise any current label is removed.
        if (ViewModel?.SupportsIndependentLabelGeometry == true && ViewModel.IsVisible && ViewModel.ShowLabel)
        {
            var labelGeometryVm = ViewModel.GetLabelGeometryViewModel();
            if (labelGeometryVm != null)
            {
                // Property changes may arrive off the UI thread, and panel children can only be
                // touched on the dispatcher thread.
                if (This.Dispatcher.CheckAccess())
                {
                    ShowLabelView(labelGeometryVm);
                }
                else
                {
                    This.Dispatcher.Invoke(() => ShowLabelView(labelGeometryVm));
                }
                return;
            }
        }
        if (This.Dispatcher.CheckAccess())
        {
            RemoveLabelView();
        }
        else
        {
            This.Dispatcher.Invoke(RemoveLabelView);
        }
    }

    private void RemoveLabelView()
    {
        // Labels are managed separately
        if (This.Tag is FrameworkElement oldLabel)
        {
            RemoveView(oldLabel);
        }
    }

    private void ShowLabelView(ScreenGeometryViewModel labelGeometryVm)
    {
        FrameworkElement labelView;
        // An existing label is rebound instead of replaced, avoiding a factory round trip on each
        // refresh.
        if (This.Tag is FrameworkElement currentLabel)
        {
            currentLabel.DataContext = labelGeometryVm;
            labelView = currentLabel;
        }
        else
        {
            labelView = _factory.GetScreenGeometryView(labelGeometryVm);
            This.Tag = labelView;
        }
        // The label lives in the map's screen geometry panel, not inside this element, so it is
        // added once when it has no parent.
        if (labelView.Parent == null)
        {
            This.MapView.ScreenGeometryPanel.Children.Add(labelView);
        }
    }

    private void RemoveView(FrameworkElement oldLabel)
    {
        // Detaching first is required because AddToRecycleBin throws for an element that still has
        // a parent.
        if (oldLabel.Parent is Panel panel)
        {
            panel.Children.Remove(oldLabel);
        }
        This.Tag = null;
        _factory.AddToRecycleBin(oldLabel);
    }
}
