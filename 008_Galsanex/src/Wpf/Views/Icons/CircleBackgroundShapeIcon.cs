/*
 * A templatable control carrying one SimpleShapeType in its Shape property, defaulting to Circle;
 * AppIconView creates it for shape icons when a background ellipse is requested.
 */
using System.Windows;
using System.Windows.Controls;
using Galsanex.Model;

namespace Galsanex.Wpf.Views.Icons {
    public class CircleBackgroundShapeIcon : Control {
        public SimpleShapeType Shape {
            get { return (SimpleShapeType)GetValue(ShapeProperty); }
            set { SetValue(ShapeProperty, value); }
        }
        public static readonly DependencyProperty ShapeProperty =
            DependencyProperty.Register("Shape", typeof(SimpleShapeType), typeof(CircleBackgroundShapeIcon), new PropertyMetadata(SimpleShapeType.Circle));

    }
}
