/*
 * Code-behind for the TestWeight user control, which loads its XAML and adds a StrokeThickness
 * dependency property for styles and bindings to set.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// TestWeight.xaml の相互作用ロジック
    /// </summary>
    public partial class TestWeight : UserControl
    {
        public TestWeight()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The default is cast to double because a boxed int 0 would not match the registered type,
        /// and registration would then throw.
        /// </summary>
        public static DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness",
                typeof(double),
                typeof(TestWeight),
                new PropertyMetadata((double)0));

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }
    }
}
