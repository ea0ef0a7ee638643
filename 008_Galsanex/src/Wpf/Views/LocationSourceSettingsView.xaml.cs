/*
 * Location source settings screen. The XAML is loaded on construction, and ViewModel returns the
 * DataContext as a LocationSourceSettingsViewModel, or null when the types differ.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(LocationSourceSettingsViewModel))]
    public partial class LocationSourceSettingsView : UserControl, IWinView<LocationSourceSettingsViewModel>
    {
        public LocationSourceSettingsView()
        {
            InitializeComponent();
        }

        public LocationSourceSettingsViewModel ViewModel => DataContext as LocationSourceSettingsViewModel;
    }
}
