/*
 * Code-behind for an import configuration screen whose content and behaviour are defined in XAML;
 * the constructor only calls InitializeComponent to build that markup.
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
    public partial class ImportSourceCreationConfigurationView : UserControl
    {

        public ImportSourceCreationConfigurationView()
        {
            this.InitializeComponent();
        }
    }
}
