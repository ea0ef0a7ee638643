/*
 * Code-behind for the Trait user control, which loads its XAML and adds a StrokeThickness
 * dependency property defaulting to zero.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Trait.xaml の相互作用ロジック
    /// </summary>
    public partial class Trait : UserControl
    {
        public Trait()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The name string must match the StrokeThickness wrapper below, and the double cast keeps
        /// the default's type equal to the registered type.
        /// </summary>
        public static DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness",
                typeof(double),
                typeof(Trait),
                new PropertyMetadata((double)0));

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }
    }
}
