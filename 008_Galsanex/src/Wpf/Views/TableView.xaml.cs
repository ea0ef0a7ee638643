/*
 * Table header control that exposes its scroll viewer and the SearchViewModel taken from its
 * DataContext, which TableRow reads for the shared record header.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

public partial class TableHeader : UserControl
{
    public ScrollViewer ScrollViewer => HeaderScroll;

    public SearchViewModel ViewModel { get; set; }

    public TableHeader()
    {
        DataContextChanged += OnDataContextChanged;

        InitializeComponent();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Becomes null whenever the DataContext is not a SearchViewModel.
        ViewModel = DataContext as SearchViewModel;
    }
}
