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
    public partial class ImportModeSelectionView : UserControl
    {

        /// <summary>
        /// Builds the XAML content. There is no code-behind logic, and the DataContext comes from
        /// the containing view.
        /// </summary>
        public ImportModeSelectionView()
        {
            this.InitializeComponent();
        }
    }
}
