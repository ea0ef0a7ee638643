/*
 * Screen for custom key configuration, whose constructor loads the XAML. ViewModel reads the
 * DataContext as a CustomKeyConfigurationViewModel and yields null if it is something else.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(CustomKeyConfigurationViewModel))]
    public partial class CustomKeyConfigurationView : UserControl, IWinView<CustomKeyConfigurationViewModel>
    {
        public CustomKeyConfigurationView()
        {
            InitializeComponent();
        }

        public CustomKeyConfigurationViewModel ViewModel => DataContext as CustomKeyConfigurationViewModel;
    }
}
