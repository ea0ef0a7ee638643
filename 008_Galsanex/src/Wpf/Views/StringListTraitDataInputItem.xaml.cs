/*
 * Code-behind for a string-list input item; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

public partial class StringListTraitDataInputItem
{
    public StringListTraitDataInputItem()
    {
        InitializeComponent();
    }
}
