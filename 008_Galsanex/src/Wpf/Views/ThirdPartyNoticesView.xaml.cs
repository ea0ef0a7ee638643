/*
 * The third-party notices view: it builds its content from XAML and exposes its DataContext typed
 * as ThirdPartyNoticesViewModel.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(ThirdPartyNoticesViewModel))]
    public partial class ThirdPartyNoticesView : UserControl, IWinView<ThirdPartyNoticesViewModel>
    {
        public ThirdPartyNoticesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null whenever the DataContext is unset or holds another type.
        /// </summary>
        public ThirdPartyNoticesViewModel ViewModel => DataContext as ThirdPartyNoticesViewModel;
    }
}
