/*
 * Code-behind for the view tied to EditReferenceLayerStyleViewModel, plus a selector that picks
 * the editor template for each feature style. The view returns its bound view model if one is set
 * and otherwise casts DataContext on the UI thread. The selector uses an explicit target geometry
 * when there is one, and otherwise infers point, polygon or line from which style values are set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for EditReferenceLayerStyleView.xaml
    /// </summary>
    [AutoView(typeof(EditReferenceLayerStyleViewModel))]
    public partial class EditReferenceLayerStyleView : UserControl, IView<EditReferenceLayerStyleViewModel>
    {
        /// <summary>
        /// Takes precedence over DataContext in ViewModel whenever it is non-null.
        /// </summary>
        private EditReferenceLayerStyleViewModel? _boundViewModel;

        public EditReferenceLayerStyleView()
        {
            InitializeComponent();
        }

        public EditReferenceLayerStyleViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel? IView.ViewModel => ViewModel;

        private EditReferenceLayerStyleViewModel? SafeCastDataContext()
        {
            // DataContext can only be read on the Dispatcher's thread, so calls from other threads
            // are marshalled there synchronously; either path yields null when DataContext is
            // another type.
            if (Dispatcher.CheckAccess())
                return DataContext as EditReferenceLayerStyleViewModel;

            return Dispatcher.Invoke(() => DataContext as EditReferenceLayerStyleViewModel);
        }

        /// <summary>
        /// The cast throws InvalidCastException for a view model of any other type.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel)
        {
            BindViewModel((EditReferenceLayerStyleViewModel) viewModel);
        }

        private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not EditReferenceLayerStyleViewModel viewModel)
                return;
        }
    }

    public class FeatureStyleTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? PointStyleTemplate { get; set; }
        public DataTemplate? LineStyleTemplate { get; set; }
        public DataTemplate? PolygonStyleTemplate { get; set; }

        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            if (item is ReferenceLayerFeatureStyle style)
            {
                // With no recognised geometry, the checks run in order, so PointSize 4 with
                // FillOpacity 0.5 picks the point template, and FillOpacity with StrokeWidth picks
                // the polygon template; a style with none of these values falls back to the base
                // selector.
                return style.TargetGeometry switch
                {
                    ReferenceLayerFeatureStyle.Geometry.Point => PointStyleTemplate,
                    ReferenceLayerFeatureStyle.Geometry.Line => LineStyleTemplate,
                    ReferenceLayerFeatureStyle.Geometry.Polygon => PolygonStyleTemplate,
                    _ => style.PointSize != null ? PointStyleTemplate :
                         style.FillOpacity != null ? PolygonStyleTemplate :
                            (style.StrokeStyle != null || style.StrokeWidth != null) ? LineStyleTemplate :
                            base.SelectTemplate(item, container)
                };
            }

            // Items that are not feature styles get the base selector's result.
            return base.SelectTemplate(item, container);
        }
    }
}
