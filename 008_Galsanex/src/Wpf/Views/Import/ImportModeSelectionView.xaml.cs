/*
 * Code-behind for an import screen that holds no logic itself; InitializeComponent builds the
 * XAML-defined content, and all behaviour comes from the markup and its bindings.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Import
{
    public partial class ImportModeSelectionView : UserControl
    {

        public ImportModeSelectionView()
        {
            this.InitializeComponent();
        }
    }
}
