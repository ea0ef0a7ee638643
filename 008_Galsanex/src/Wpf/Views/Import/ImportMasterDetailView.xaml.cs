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
    public partial class ImportMasterDetailView : UserControl
    {

        /// <summary>
        /// Builds the XAML content. This view has no code-behind logic and takes its DataContext
        /// from its parent.
        /// </summary>
        public ImportMasterDetailView()
        {
            this.InitializeComponent();
        }
    }
}
