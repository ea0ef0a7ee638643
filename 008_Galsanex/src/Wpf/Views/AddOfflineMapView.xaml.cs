/*
 * User control that loads its XAML and exposes its data context through IView.
 */
using Mvvm.Core;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for AddOfflineMapView.xaml
    /// </summary>
    public partial class AddOfflineMapView : UserControl, IView
    {
        /// <summary>
        /// Explicit implementation: reads and writes go straight to the WPF DataContext.
        /// </summary>
        object IView.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }

        public AddOfflineMapView()
        {
            InitializeComponent();
        }
    }
}
