/*
 * User control that loads its XAML and lets IView callers get or set its data context.
 */
using Mvvm.Core;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for EditFormTraitScreenView.xaml
    /// </summary>
    public partial class EditFormTraitScreenView : UserControl, IView
    {
        /// <summary>
        /// Explicitly implemented, so it is reached only through an IView reference.
        /// </summary>
        object IView.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }

        public EditFormTraitScreenView()

        {
            InitializeComponent();
        }
    }
}
