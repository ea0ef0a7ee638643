/*
 * Abstract MvvmLight view model base carrying a context that names the page being left and the
 * page being switched to, either of which may be null.
 */
using GalaSoft.MvvmLight;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Popup
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public abstract class PageViewModelBase : ViewModelBase
    {
        public class PageSwitchContext
        {
            public SurveyResponsePageViewModel? CurrentPage { get; set; }
            public SurveyResponsePageViewModel? ToPage { get; set; }
        }
    }
}
