/*
 * Code-behind for the VectorBase user control, which loads its XAML and exposes StrokeThickness
 * and a Geometry Data dependency property. Together these let one control take a shape and line
 * width from outside through bindings or styles.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// VectorBase.xaml の相互作用ロジック
    /// </summary>
    public partial class VectorBase : UserControl
    {
        public VectorBase()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The double cast is required, because a boxed int 0 default would fail the type check at
        /// registration.
        /// </summary>
        public static DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness",
            typeof(double),
            typeof(VectorBase),
            new PropertyMetadata((double)0)
            );

        /// <summary>
        /// Defaults to null, so no geometry is set until a caller supplies one.
        /// </summary>
        public static DependencyProperty DataProperty =
            DependencyProperty.Register("Data",
            typeof(Geometry),
            typeof(VectorBase),
            new PropertyMetadata(null)
            );

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        /// <summary>
        /// Forwards to the property system only, and bindings bypass it, so validation belongs in
        /// metadata callbacks rather than here.
        /// </summary>
        public Geometry Data
        {
            get { return (Geometry)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
    }
}
