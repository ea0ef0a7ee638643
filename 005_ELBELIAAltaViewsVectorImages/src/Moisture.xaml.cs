/*
 * Code-behind for a vector image control that exposes one bindable StrokeThickness value; the
 * constructor only loads the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for Moisture.xaml
    /// </summary>
    public partial class Moisture : UserControl
    {
        /// <summary>
        /// Registered as a dependency property so it can be bound or styled; it reads 0 until set.
        /// </summary>
        public static DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness",
            typeof(double), typeof(Moisture),
            new PropertyMetadata(0d));

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public Moisture()
        {
            InitializeComponent();
        }
    }
}
