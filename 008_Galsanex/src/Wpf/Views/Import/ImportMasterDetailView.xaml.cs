/*
 * Code-behind for an import screen whose layout and bindings live entirely in XAML; the
 * constructor only loads that markup through InitializeComponent.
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
    public partial class ImportMasterDetailView : UserControl
    {

        public ImportMasterDetailView()
        {
            this.InitializeComponent();
        }
    }
}
