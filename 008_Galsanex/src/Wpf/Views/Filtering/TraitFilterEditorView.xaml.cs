/*
 * The view the attribute marks for TraitFilterEditorViewModel; its constructor only loads the XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;
using DorneBex.Wpf;

namespace Galsanex.Wpf.Views.Filtering;

/// <summary>
/// Interaction logic for TraitFilterEditorView.xaml
/// </summary>
[DorneBex.Core.AutoView(typeof(ViewModel.Filtering.TraitFilterEditorViewModel))]
public partial class TraitFilterEditorView : UserControl, DorneBex.Wpf.IWinView<ViewModel.Filtering.TraitFilterEditorViewModel>
{
   public TraitFilterEditorView()
   {
      InitializeComponent();
   }
}
