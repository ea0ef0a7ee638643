using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Infrastructure;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.Services;
using Galsanex.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Import
{
    public partial class ImportSourceCreationConfigurationView : UserControl
    {

        /// <summary>
        /// Builds the XAML content. All behaviour lives in bindings to the DataContext supplied by
        /// the parent.
        /// </summary>
        public ImportSourceCreationConfigurationView()
        {
            this.InitializeComponent();
        }
    }
}
