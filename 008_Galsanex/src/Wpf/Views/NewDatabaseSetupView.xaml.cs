/*
 * Code-behind for the new-database setup view, linked to NewDatabaseSetupViewModel through the
 * AutoView attribute. Besides building the XAML-defined UI, it handles a click by opening the
 * template combo box's drop-down, so the template list appears without the user clicking the box
 * itself.
 */
using System.Windows;
using System.Windows.Controls;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf.Views; using Galsanex.Wpf.Views.Icons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.Wpf.Properties;
using ILogger = LorroMex.Logging.ILogger;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for NewDatabaseSetupView.xaml
    /// </summary>
    [AutoView(typeof(NewDatabaseSetupViewModel))]
    public partial class NewDatabaseSetupView : UserControl
    {
        public NewDatabaseSetupView()
        {
            InitializeComponent();
        }
        private void OnShowTemplatesClick(object sender, RoutedEventArgs e)
        {
            TemplateComboBox.IsDropDownOpen = true;
        }
    }
}
