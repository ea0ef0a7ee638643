using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Core.Collections;
using DorneBex.Core.Geometry;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.Views;
using DorneBex.Wpf.Views;
using DorneBex.WebApi.Shared.Json;
using DorneBex.WebApi.Shared.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galsanex.Model;
using Galsanex.Model.Configuration;
using Galsanex.ViewModel;
using Galsanex.Wpf.Properties;
using ILogger = DorneBex.Core.ILogger;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for NewRelationshipView.xaml
    /// </summary>
    [AutoView(typeof(NewRelationshipViewModel))]
    public partial class NewRelationshipView : UserControl
    {
        /// <summary>
        /// Everything is set up in XAML, and AutoView pairs this view with
        /// NewRelationshipViewModel.
        /// </summary>
        public NewRelationshipView()
        {
            InitializeComponent();
        }
    }
}
