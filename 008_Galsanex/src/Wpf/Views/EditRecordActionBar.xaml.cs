/*
 * Code-behind for an action bar user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views;

public partial class EditRecordActionBar : UserControl
{
   public EditRecordActionBar()
   {
      InitializeComponent();            
   }
}
