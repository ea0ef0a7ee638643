/*
 * Code-behind for the new-relationship view, linked to NewRelationshipViewModel through the
 * AutoView attribute. Its constructor only builds the XAML-defined UI, and the class adds no event
 * handlers or other logic of its own.
 */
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
    /// Interaction logic for NewRelationshipView.xaml
    /// </summary>
    [AutoView(typeof(NewRelationshipViewModel))]
    public partial class NewRelationshipView : UserControl
    {
        public NewRelationshipView()
        {
            InitializeComponent();
        }
    }
}
