/*
 * Code-behind for a user control with no members beyond its constructor, which calls
 * InitializeComponent so the element tree declared in the XAML exists once construction returns.
 */
using Galsanex.ViewModel;


using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;

using System.Collections.Concurrent;
using System.Windows;



namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for RelatedTableView.xaml
    /// </summary>
    public partial class RelatedTableView : System.Windows.Controls.UserControl
    {
        public RelatedTableView()
        {
            InitializeComponent();
        }
    }
}
