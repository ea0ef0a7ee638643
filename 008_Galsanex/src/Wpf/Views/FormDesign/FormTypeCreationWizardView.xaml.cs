/*
 * Code-behind that only loads the wizard's XAML and marks the control with IView.
 */
using Mvvm.Core;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.FormDesign
{
    /// <summary>
    /// Interaction logic for FormTypeCreationWizardView.xaml
    /// </summary>
    public partial class FormTypeCreationWizardView : UserControl, IView
    {
        public FormTypeCreationWizardView()
        {
            this.InitializeComponent();
        }
    }
}
