/*
 * Draws one small shape icon chosen by ShapeType, with stroke, fill and stroke thickness supplied
 * by the host control. A ShapeType change runs InvalidateContent, which builds the matching shape
 * on first use, caches it in its own field and hands it to CurrentShape. CurrentShape puts the
 * shape straight into Content, or, for most types, inside one shared Viewbox that scales a
 * fixed-size drawing to the control. Each shape's Stroke, Fill and StrokeThickness are bound back
 * to this control by ancestor lookup, so they follow later changes. For shapes without a bound
 * size, the thickness passes through ViewBoxShapeToStrokeThicknessRatioConverter, which offsets
 * the Viewbox scaling.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using Galsanex.Model;

namespace Galsanex.Wpf.Views.Icons
{
    /// <summary>
    /// Content is set by the control itself: InvalidateContent replaces it whenever ShapeType
    /// changes to a listed type, so content assigned from outside is overwritten on the next such
    /// change.
    /// </summary>
    public class ShapeIconView : ContentControl
    {
        /// <summary>
        /// Only this property has a change callback; the other four just mark rendering dirty and
        /// reach the shapes through bindings. Null is the default and means no shape, so nothing is
        /// built or cleared.
        /// </summary>
        public static readonly DependencyProperty ShapeTypeProperty = DependencyProperty.Register(
            nameof(ShapeType),
            typeof(SimpleShapeType?),
            typeof(ShapeIconView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnDependencyPropertyChanged)
        );

        /// <summary>
        /// Reaches each shape through SetShapeBindings; for shapes whose size is not bound it is
        /// rescaled by the converter rather than copied.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            nameof(StrokeThickness),
            typeof(double),
            typeof(ShapeIconView),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender)
        );

        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            nameof(Stroke),
            typeof(Brush),
            typeof(ShapeIconView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender)
        );

        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            nameof(Fill),
            typeof(Brush),
            typeof(ShapeIconView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender)
        );

        /// <summary>
        /// Read only by CreateDotShape, once, when the dot is first built. The dot is cached and
        /// this property has no change callback, so a later Scale change does not resize an
        /// existing dot.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            nameof(Scale),
            typeof(ScaleSizeOption),
            typeof(ShapeIconView),
            new FrameworkPropertyMetadata(ScaleSizeOption.ExtraSmall, FrameworkPropertyMetadataOptions.AffectsRender)
        );
        /// <summary>
        /// One cached instance per shape type, created on first request in InvalidateContent and
        /// reused afterwards, so switching back to a type shows the same object with its bindings
        /// intact.
        /// </summary>
        private Ellipse _circleShape;
        private Shape _currentShape;
        private Polygon _diamondShape;
        private Ellipse _dotShape;
        private Polygon _plusShape;
        private Rectangle _squareShape;
        private Shape _starShape;
        private Polygon _triangleShape;
        /// <summary>
        /// Created on first need and reused for every shape that RequiresViewbox accepts; only its
        /// Child changes.
        /// </summary>
        private Viewbox _viewbox;
        private Polygon _xShape;
        private System.Windows.Shapes.Path _boreShape;
        private System.Windows.Shapes.Path _pentagon;
        private System.Windows.Shapes.Path _hexagon;
        private System.Windows.Shapes.Path _octagon;
        private System.Windows.Shapes.Path _rhoumbus;
        private System.Windows.Shapes.Path _star4;
        private System.Windows.Shapes.Path _diamond2;
        private System.Windows.Shapes.Path _squareCircle;
        private System.Windows.Shapes.Path _halfCircle;
        private System.Windows.Shapes.Path _bullseye;
        private System.Windows.Shapes.Path _radiobox;
        private System.Windows.Shapes.Path _valve;
        private System.Windows.Shapes.Path _focus;

        public ShapeIconView()
        {
            // Centres the shape inside the control, since fixed-size shapes such as the dot can be
            // smaller than the control.
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;
        }

        public ScaleSizeOption Scale
        {
            get => (ScaleSizeOption) GetValue(ScaleProperty);
            set => SetValue(ScaleProperty, value);
        }

        public Brush Stroke
        {
            get => (Brush)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public Brush Fill
        {
            get => (Brush)GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }

        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public Shape CurrentShape
        {
            get => _currentShape;
            private set
            {
                // Assigning the instance already shown does nothing, so a repeated request for the
                // same cached shape leaves Content and the Viewbox untouched.
                if (!ReferenceEquals(_currentShape, value))
                {
                    _currentShape = value;
                    // ShapeType already holds the new value here, because this setter is reached
                    // from the property-changed callback. Example: switching from Star to Square
                    // puts the square directly into Content and takes the Viewbox out of it.
                    if (RequiresViewbox(ShapeType))
                    {
                        if (_viewbox == null)
                        {
                            _viewbox = new Viewbox();
                        }

                        _viewbox.Child = value;
                        Content = _viewbox;
                    }
                    else
                    {
                        Content = value;
                    }
                }
            }
        }

        public SimpleShapeType? ShapeType
        {
            get => (SimpleShapeType?)GetValue(ShapeTypeProperty);
            set => SetValue(ShapeTypeProperty, value);
        }

        /// <summary>
        /// Dot, Square and Circle are shown at their own size: Square and Circle bind to this
        /// control's Width and Height, and Dot takes a Scale-based size. Every other defined type
        /// is drawn in a fixed coordinate box and needs a Viewbox to fit the control. Null returns
        /// false.
        /// </summary>
        private bool RequiresViewbox(SimpleShapeType? shapeType)
        {
            if (shapeType != null)
            {
                switch (shapeType)
                {
                    case SimpleShapeType.Dot:
                    case SimpleShapeType.Square:
                    case SimpleShapeType.Circle:
                        return false;
                    default:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When the control gets a new parent and nothing is shown yet, the current ShapeType is
        /// built now; with ShapeType still null this does nothing.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            if (Content == null)
            {
                InvalidateContent();
            }
        }

        private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var shapeIcon = (ShapeIconView)d;
            // The property check limits rebuilding to ShapeType changes.
            if (e.Property.Equals(ShapeTypeProperty))
            {
                shapeIcon.OnShapeChanged(e);
            }
        }

        private void OnShapeChanged(DependencyPropertyChangedEventArgs e)
        {
            InvalidateContent();
        }

        /// <summary>
        /// Maps ShapeType to its cached shape and creates it through the ?? assignment on first
        /// use. Null leaves the current Content as it is rather than clearing it. Values outside
        /// the listed cases are logged and also leave Content unchanged.
        /// </summary>
        private void InvalidateContent()
        {
            switch (ShapeType)
            {
                case null:
                    break;
                case SimpleShapeType.Circle:
                    CurrentShape = _circleShape ?? (_circleShape = CreateCircleShape());
                    break;
                case SimpleShapeType.Square:
                    CurrentShape = _squareShape ?? (_squareShape = CreateSquareShape());
                    break;
                case SimpleShapeType.Dot:
                    CurrentShape = _dotShape ?? (_dotShape = CreateDotShape());
                    break;
                case SimpleShapeType.Plus:
                    CurrentShape = _plusShape ?? (_plusShape = CreatePlusShape());
                    break;
                case SimpleShapeType.X:
                    CurrentShape = _xShape ?? (_xShape = CreateXShape());
                    break;
                case SimpleShapeType.Triangle:
                    CurrentShape = _triangleShape ?? (_triangleShape = CreateTriangleShape());
                    break;
                case SimpleShapeType.Diamond:
                    CurrentShape = _diamondShape ?? (_diamondShape = CreateDiamondShape());
                    break;
                case SimpleShapeType.Star:
                    CurrentShape = _starShape ?? (_starShape = CreateStarShape());
                    break;
                case SimpleShapeType.Bore:
                    CurrentShape = _boreShape ?? (_boreShape = CreateBoreShape());
                    break;
                case SimpleShapeType.Pentagon:
                    // The path-based types from here on share CreatePathShape: a 24 by 24 box
                    // scaled by the Viewbox, with StrokeThickness converted against 24. Because of
                    // the cache, Geometry.Parse runs only on the first request.
                    CurrentShape = _pentagon ?? (_pentagon = CreatePathShape(Geometry.Parse("M12,2.5L2,9.8L5.8,21.5H18.2L22,9.8L12,2.5Z")));
                    break;

                case SimpleShapeType.Hexagon:
                    CurrentShape = _hexagon ?? (_hexagon = CreatePathShape(Geometry.Parse("M21,16.5C21,16.88 20.79,17.21 20.47,17.38L12.57,21.82C12.41,21.94 12.21,22 12,22C11.79,22 11.59,21.94 11.43,21.82L3.53,17.38C3.21,17.21 3,16.88 3,16.5V7.5C3,7.12 3.21,6.79 3.53,6.62L11.43,2.18C11.59,2.06 11.79,2 12,2C12.21,2 12.41,2.06 12.57,2.18L20.47,6.62C20.79,6.79 21,7.12 21,7.5V16.5Z")));
                    break;
                case SimpleShapeType.Octagon:
                    CurrentShape = _octagon ?? (_octagon = CreatePathShape(Geometry.Parse("M15.73,3H8.27L3,8.27V15.73L8.27,21H15.73L21,15.73V8.27")));
                    break;
                case SimpleShapeType.Rhombus:
                    CurrentShape = _rhoumbus ?? (_rhoumbus = CreatePathShape(Geometry.Parse("M12 2C11.5 2 11 2.19 10.59 2.59L2.59 10.59C1.8 11.37 1.8 12.63 2.59 13.41L10.59 21.41C11.37 22.2 12.63 22.2 13.41 21.41L21.41 13.41C22.2 12.63 22.2 11.37 21.41 10.59L13.41 2.59C13 2.19 12.5 2 12 2Z")));
                    break;
                case SimpleShapeType.Star4:
                    CurrentShape = _star4 ?? (_star4 = CreatePathShape(Geometry.Parse("M12,1L9,9L1,12L9,15L12,23L15,15L23,12L15,9L12,1Z")));
                    break;
                case SimpleShapeType.Diamond2:
                    CurrentShape = _diamond2 ?? (_diamond2 = CreatePathShape(Geometry.Parse("M6,2L2,8L12,22L22,8L18,2H6Z")));
                    break;
                case SimpleShapeType.SquareCircle:
                    CurrentShape = _squareCircle ?? (_squareCircle = CreatePathShape(Geometry.Parse("M20 4V20H4V4H20M22 2H2V22H22V2M12 6C8.69 6 6 8.69 6 12S8.69 18 12 18 18 15.31 18 12 15.31 6 12 6Z")));
                    break;
                case SimpleShapeType.HalfCircle:
                    CurrentShape = _halfCircle ?? (_halfCircle = CreatePathShape(Geometry.Parse("M12 2A10 10 0 0 0 2 12A10 10 0 0 0 12 22A10 10 0 0 0 22 12A10 10 0 0 0 12 2M12 4A8 8 0 0 1 20 12A8 8 0 0 1 12 20V4Z")));
                    break;
                case SimpleShapeType.Bullseye:
                    CurrentShape = _bullseye ?? (_bullseye = CreatePathShape(Geometry.Parse("M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M12,4A8,8 0 0,1 20,12A8,8 0 0,1 12,20A8,8 0 0,1 4,12A8,8 0 0,1 12,4M12,6A6,6 0 0,0 6,12A6,6 0 0,0 12,18A6,6 0 0,0 18,12A6,6 0 0,0 12,6M12,8A4,4 0 0,1 16,12A4,4 0 0,1 12,16A4,4 0 0,1 8,12A4,4 0 0,1 12,8M12,10A2,2 0 0,0 10,12A2,2 0 0,0 12,14A2,2 0 0,0 14,12A2,2 0 0,0 12,10Z")));
                    break;
                case SimpleShapeType.Radiobox:
                    CurrentShape = _radiobox ?? (_radiobox = CreatePathShape(Geometry.Parse("M12,20A8,8 0 0,1 4,12A8,8 0 0,1 12,4A8,8 0 0,1 20,12A8,8 0 0,1 12,20M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M12,7A5,5 0 0,0 7,12A5,5 0 0,0 12,17A5,5 0 0,0 17,12A5,5 0 0,0 12,7Z")));
                    break;
                case SimpleShapeType.Valve:
                    CurrentShape = _valve ?? (_valve = CreatePathShape(Geometry.Parse("M4 22H2V2H4M22 2H20V22H22M17.24 5.34L13.24 9.34A3 3 0 0 0 9.24 13.34L5.24 17.34L6.66 18.76L10.66 14.76A3 3 0 0 0 14.66 10.76L18.66 6.76Z")));
                    break;
                case SimpleShapeType.Focus:
                    CurrentShape = _focus ?? (_focus = CreatePathShape(Geometry.Parse("M12 8C8.44 8 6.65 12.31 9.17 14.83C11.69 17.35 16 15.56 16 12C16 9.79 14.21 8 12 8M5 15H3V19C3 20.1 3.9 21 5 21H9V19H5M5 5H9V3H5C3.9 3 3 3.9 3 5V9H5M19 3H15V5H19V9H21V5C21 3.9 20.1 3 19 3M19 19H15V21H19C20.1 21 21 20.1 21 19V15H19")));
                    break;
                default:
                    App.Logger.Error($"Unsupported shape type: {ShapeType}");
                    break;
            }
        }

        /// <summary>
        /// Builds a Path of size by size units with a uniform margin and gives the converter size *
        /// sizeRatio as its reference size. With the defaults that is 24 * 1 = 24, so a
        /// StrokeThickness of 1 on a control 48 wide becomes 1 * (24 / 48) = 0.5 units, which the
        /// Viewbox doubles back to 1.
        /// </summary>
        private Path CreatePathShape(Geometry geometry, int size = 24, int margin = 0, double sizeRatio = 1)
        {
            var shape = new Path
            {
                Data = geometry,
                Width = size,
                Height = size,
                Margin = new Thickness(margin)
            };
            SetShapeBindings(shape, false, size * sizeRatio);

            return shape;
        }

        /// <summary>
        /// Uses a 192-unit box with a margin of -22 on each side, so its layout size is 192 - 2 *
        /// 22 = 148 units, which is what the Viewbox scales to the control. The converter is given
        /// 100 as the reference size rather than 192.
        /// </summary>
        private Path CreateBoreShape()
        {
            var shape = new Path
            {
                Data = Geometry.Parse("M96,24a72,72,0,1,0,72,72A72,72,0,0,0,96,24Zm0,129a56.8216,56.8216,0,0,1-40.3051-16.6949L96,96,55.6949,55.6949a57,57,0,0,1,80.61,0L96,96l40.3051,40.3051A56.822,56.822,0,0,1,96,153Z"),
                Width = 192,
                Height = 192,
                Margin = new Thickness(-22),
                
            };
            SetShapeBindings(shape, false, 100);

            return shape;
        }

        /// <summary>
        /// Same 24-unit box as CreatePathShape but with a margin of -2, which gives a layout size
        /// of 24 - 4 = 20 units for the Viewbox to scale; the thickness is still converted against
        /// 24.
        /// </summary>
        private Path CreateStarShape()
        {
            var shape = new Path
            {
                Data = Geometry.Parse("M12,17.27L18.18,21L16.54,13.97L22,9.24L14.81,8.62L12,2L9.19,8.62L2,9.24L7.45,13.97L5.82,21L12,17.27Z"),
                Width = 24,
                Height = 24,
                Margin = new Thickness(-2),
            };
            SetShapeBindings(shape, false, 24);

            return shape;
        }

        /// <summary>
        /// A 10 by 10 box whose points sit at the middle of the top and bottom edges and at x = 2
        /// and x = 8, so the diamond is narrower than it is tall. The converter uses its default
        /// reference size of 10.
        /// </summary>
        private Polygon CreateDiamondShape()
        {
            var shape = new Polygon
            {
                Points = new PointCollection
                {
                    new Point(5, 0),
                    new Point(8, 5),
                    new Point(5, 10),
                    new Point(2, 5)
                },
                Height = 10,
                Width = 10
            };
            SetShapeBindings(shape, false);

            return shape;
        }

        /// <summary>
        /// The points span x 2 to 8 and y 2 to 7 inside a 10 by 10 box, which leaves space around
        /// the triangle within the Viewbox. The thickness is converted against the default 10.
        /// </summary>
        private Polygon CreateTriangleShape()
        {
            var shape = new Polygon
            {
                Points = new PointCollection
                {
                    new Point(5, 2),
                    new Point(8, 7),
                    new Point(2, 7)
                },
                Height = 10,
                Width = 10
            };

            SetShapeBindings(shape, false);

            return shape;
        }

        private Polygon CreateXShape()
        {
            // Reuses the plus polygon and turns it 45 degrees about its centre (relative origin
            // 0.5, 0.5). A render transform does not change layout, so the Viewbox still sizes the
            // unrotated 10 by 10 bounds. Each call returns a new polygon, separate from the cached
            // plus.
            var shape = CreatePlusShape();
            shape.RenderTransform = new RotateTransform(45);
            shape.RenderTransformOrigin = new Point(0.5, 0.5);

            return shape;
        }


        private Polygon CreatePlusShape()
        {
            // No Width or Height is set, so the polygon's size comes from its points, which span 0
            // to 10 on both axes: two bars 2 units wide crossing at the centre.
            var shape = new Polygon
            {
                Points = new PointCollection
                {
                    new Point(4, 0),
                    new Point(6, 0),
                    new Point(6, 4),
                    new Point(10, 4),
                    new Point(10, 6),
                    new Point(6, 6),
                    new Point(6, 10),
                    new Point(4, 10),
                    new Point(4, 6),
                    new Point(0, 6),
                    new Point(0, 4),
                    new Point(4, 4)
                }
            };

            SetShapeBindings(shape, false);

            return shape;
        }

        private Ellipse CreateDotShape()
        {
            var shape = new Ellipse();
            SetShapeBindings(shape, false);

            // The diameter comes from Scale at the moment the dot is first built, and an undefined
            // Scale value throws. The dot is not in a Viewbox, yet its thickness still goes
            // through the converter with reference size 10. Example: a StrokeThickness of 2 on a
            // control 20 wide is drawn as 2 * (10 / 20) = 1.
            switch (Scale)
            {
                case ScaleSizeOption.ExtraSmall:
                    shape.Width = shape.Height = 10;
                    break;
                case ScaleSizeOption.Small:
                    shape.Width = shape.Height = 6;
                    break;
                case ScaleSizeOption.Normal:
                    shape.Width = shape.Height = 8;
                    break;
                case ScaleSizeOption.Large:
                    shape.Width = shape.Height = 15;
                    break;
                case ScaleSizeOption.ExtraLarge:
                    shape.Width = shape.Height = 20;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return shape;
        }

        /// <summary>
        /// Sized by binding to this control's Width and Height, and given StrokeThickness as is,
        /// with no converter.
        /// </summary>
        private Rectangle CreateSquareShape()
        {
            var shape = new Rectangle();
            SetShapeBindings(shape);

            return shape;
        }

        /// <summary>
        /// Same bindings as the square, so the ellipse takes the control's Width and Height.
        /// </summary>
        private Ellipse CreateCircleShape()
        {
            var shape = new Ellipse();
            SetShapeBindings(shape);

            return shape;
        }


        /// <summary>
        /// Each binding finds the nearest ShapeIconView ancestor, so it resolves only once the
        /// shape is inside this control's visual tree, including inside the Viewbox. From then on
        /// it follows later property changes. With bindSize false, the size is left to the caller,
        /// and StrokeThickness goes through the converter with shapeSize, or with 10 when none is
        /// given.
        /// </summary>
        private void SetShapeBindings(Shape shape, bool bindSize = true, double? shapeSize = null)
        {
            if (bindSize)
            {
                shape.SetBinding(Shape.WidthProperty, new Binding(nameof(Width))
                    { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ShapeIconView), 1) });
                shape.SetBinding(Shape.HeightProperty, new Binding(nameof(Height))
                    { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ShapeIconView), 1) });
            }

            shape.SetBinding(Shape.StrokeThicknessProperty, new Binding(nameof(StrokeThickness))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ShapeIconView), 1),
                Converter = !bindSize ? new ViewBoxShapeToStrokeThicknessRatioConverter(this, shapeSize ?? ViewBoxShapeToStrokeThicknessRatioConverter.DefaultShapeSize) : null
            });
            shape.SetBinding(Shape.FillProperty, new Binding(nameof(Fill))
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ShapeIconView), 1) });
            shape.SetBinding(Shape.StrokeProperty, new Binding(nameof(Stroke))
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ShapeIconView), 1) });
        }
    }

    /// <summary>
    /// Scales StrokeThickness for a shape drawn in a fixed box, using the host control's size read
    /// directly at conversion time. That size is not a binding source, so the result is computed
    /// again only when the binding re-evaluates, for example when StrokeThickness changes or the
    /// binding first resolves.
    /// </summary>
    internal class ViewBoxShapeToStrokeThicknessRatioConverter : IValueConverter
    {
        /// <summary>
        /// Reference box size used when a caller gives none; it matches the 10-unit polygons.
        /// </summary>
        public const double DefaultShapeSize = 10;

        private readonly double _shapeSize;
        /// <summary>
        /// The control whose Width, ActualWidth and ActualHeight are compared with _shapeSize; each
        /// shape binding that needs conversion creates its own converter.
        /// </summary>
        private readonly ShapeIconView _shapeView;

        public ViewBoxShapeToStrokeThicknessRatioConverter(ShapeIconView shapeView, double shapeSize = DefaultShapeSize)
        {
            _shapeView = shapeView;
            _shapeSize = shapeSize;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double v)
            {
                // The shape's own box is compared with the largest of this control's Width (when
                // set), ActualWidth and ActualHeight.
                var shapeSize = Math.Max(double.IsNaN(_shapeView.Width) ? 0 : _shapeView.Width, Math.Max(_shapeView.ActualWidth, _shapeView.ActualHeight));
                // Thickness is raised in proportion so that it looks like StrokeThickness after
                // the Viewbox scales the shape down. Example: StrokeThickness 1, box 24, control
                // 12 wide gives 1 * (24 / 12) = 2 units, which the Viewbox halves back to 1.
                // Before the first layout no size is known yet, so the thickness is passed through.
                return shapeSize > 0 ? v * (_shapeSize / shapeSize) : v;
            }

            // Values that are not doubles are returned unchanged.
            return value;
        }

        /// <summary>
        /// Returns the value as given; no inverse scaling is applied.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
