using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Infrastructure;
using DorneBex.Wpf;
using DorneBex.Wpf.Services;
using Galsanex.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Import
{
    public partial class ImportSourceIssuesView : UserControl
    {

        /// <summary>
        /// Builds the XAML content. There is no code-behind beyond initialisation.
        /// </summary>
        public ImportSourceIssuesView()
        {
            this.InitializeComponent();
        }
    }
}
