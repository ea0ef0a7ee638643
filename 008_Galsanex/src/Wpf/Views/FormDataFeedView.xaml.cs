/*
 * Hosts the feed view's XAML and serves it as an IView, whose DataContext maps straight onto the
 * control's own DataContext.
 */
using System.Windows.Controls;
using Mvvm.Core;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    ///     Interaction logic for FormDataFeedView.xaml
    /// </summary>
    public partial class FormDataFeedView : UserControl, IView
    {
        public FormDataFeedView()
        {
            InitializeComponent();
        }

        object IView.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }
    }
}
