/*
 * A templatable control carrying a path Geometry plus the left, top, width and height of the
 * canvas it belongs to. It draws nothing itself, so any drawing comes from its control template.
 * CanvasWidth and CanvasHeight default to 24, and CanvasLeft and CanvasTop default to 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galsanex.Wpf.Views.Icons {
    public class PathIcon : Control {

        #region CanvasHeight Dependency Property
        /// <summary>
        /// Plain PropertyMetadata means a change to the canvas width or height triggers no measure
        /// or render pass on its own, unlike CanvasLeft and CanvasTop.
        /// </summary>
        public static readonly DependencyProperty CanvasHeightProperty = DependencyProperty.Register("CanvasHeight", typeof(double), typeof(PathIcon), new PropertyMetadata(24.0));
        public double CanvasHeight {
            get => (double)GetValue(CanvasHeightProperty);
            set => SetValue(CanvasHeightProperty, value);
        }
        #endregion

        #region CanvasLeft Dependency Property
        /// <summary>
        /// AffectsMeasure makes a change to the offset re-run measurement of this control.
        /// </summary>
        public static readonly DependencyProperty CanvasLeftProperty = DependencyProperty.Register("CanvasLeft", typeof(double), typeof(PathIcon), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
        public double CanvasLeft {
            get => (double)GetValue(CanvasLeftProperty);
            set => SetValue(CanvasLeftProperty, value);
        }
        #endregion

        #region CanvasTop Dependency Property
        public static readonly DependencyProperty CanvasTopProperty = DependencyProperty.Register("CanvasTop", typeof(double), typeof(PathIcon), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
        public double CanvasTop {
            get => (double)GetValue(CanvasTopProperty);
            set => SetValue(CanvasTopProperty, value);
        }
        #endregion

        #region CanvasWidth Dependency Property
        public static readonly DependencyProperty CanvasWidthProperty = DependencyProperty.Register("CanvasWidth", typeof(double), typeof(PathIcon), new PropertyMetadata(24.0));
        public double CanvasWidth {
            get => (double)GetValue(CanvasWidthProperty);
            set => SetValue(CanvasWidthProperty, value);
        }
        #endregion
        #region Data Dependency Property
        /// <summary>
        /// AffectsRender re-renders the control when the geometry is replaced; the default null
        /// leaves nothing to draw.
        /// </summary>
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(Geometry), typeof(PathIcon), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public Geometry Data {
            get => (Geometry)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }
        #endregion
    }
}
