/*
 * Code-behind for a toggle image control that exposes one bindable GraphSelected flag; the
 * constructor only loads the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for MoistureGraphToggle.xaml
    /// </summary>
    public partial class MoistureGraphToggle : UserControl
    {
        /// <summary>
        /// Registered as a dependency property so the flag can be bound; it reads true until a
        /// caller sets it.
        /// </summary>
        public static DependencyProperty GraphSelectedProperty =
            DependencyProperty.Register("GraphSelected",
            typeof(bool), typeof(MoistureGraphToggle),
            new PropertyMetadata(true));

        public bool GraphSelected
        {
            get { return (bool)GetValue(GraphSelectedProperty); }
            set { SetValue(GraphSelectedProperty, value); }
        }

        public MoistureGraphToggle()
        {
            InitializeComponent();
        }
    }
}
