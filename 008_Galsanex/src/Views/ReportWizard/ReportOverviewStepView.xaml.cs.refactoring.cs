/*
 * Code-behind for a Xamarin.Forms content view whose XAML layout is compiled ahead of time; it
 * adds no behavior beyond loading that markup.
 */
using AsyncAwaitBestPractices.MVVM;
using GalaSoft.MvvmLight.Command;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.ReportWizard;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.ReportWizard {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportOverviewStepView : ContentView {
        public ReportOverviewStepView() {
            // Builds the elements declared in XAML, so any code that uses them must run after this
            // call.
            InitializeComponent();
        }
    }
}
