/*
 * Code-behind for the string-list trait data view; its constructor only loads the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

public partial class StringListTraitDataView
{
    public StringListTraitDataView()
    {
        InitializeComponent();
    }
}
