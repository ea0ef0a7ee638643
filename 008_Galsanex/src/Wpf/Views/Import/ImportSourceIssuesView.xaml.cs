/*
 * Code-behind for an import screen with no logic of its own; the constructor only loads the
 * XAML-defined content through InitializeComponent.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Wpf;
using Galsanex.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Import
{
    public partial class ImportSourceIssuesView : UserControl
    {

        public ImportSourceIssuesView()
        {
            this.InitializeComponent();
        }
    }
}
