/*
 * Plain UserControl whose content comes entirely from its markup.
 */
using System.Windows;
using System.Windows.Controls;
using DorneBex;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

public partial class ProjectFolderView : UserControl
{
    public ProjectFolderView()
    {
        // Named markup elements stay null until this call returns.
        InitializeComponent();
    }

}
