/*
 * Code-behind for the Wrench user control, which loads its XAML and adds StrokeThickness and
 * Stroke dependency properties. Values reach it from XAML, styles or bindings, and the CLR
 * wrappers merely forward to GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Wrench.xaml の相互作用ロジック
    /// </summary>
    public partial class Wrench : UserControl
    {
        public Wrench()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The default 0 is cast to double, because a boxed int would not match the registered type
        /// and the static initializer would throw.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness",
                typeof(double),
                typeof(Wrench),
                new PropertyMetadata((double)0)
                );

        /// <summary>
        /// The brush defaults to null, so no stroke brush exists until one is assigned or bound.
        /// </summary>
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register("Stroke",
                typeof(Brush),
                typeof(Wrench),
                new PropertyMetadata(null)
                );

        /// <summary>
        /// Bindings and XAML set this through SetValue directly, so code placed in these accessors
        /// would not run for them.
        /// </summary>
        public double StrokeThickness
        {
            get
            {
                return (double)GetValue(StrokeThicknessProperty);
            }
            set
            {
                SetValue(StrokeThicknessProperty, value);
            }
        }

        public Brush Stroke
        {
            get
            {
                return (Brush)GetValue(StrokeProperty);
            }
            set
            {
                SetValue(StrokeProperty, value);
            }

        }
    }
}
