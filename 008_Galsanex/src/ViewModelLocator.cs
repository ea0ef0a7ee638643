/*
 * Registers four page view models with SimpleIoc and exposes each through a static property.
 * Register must run before any property is read; SimpleIoc builds each view model through its
 * constructor on first request and returns that same instance afterwards.
 */
using GalaSoft.MvvmLight.Ioc;
using Galsanex.ViewModel;

namespace Galsanex
{
    public static class ViewModelLocator
    {
        public static AboutPageViewModel AboutPageViewModel =>
            SimpleIoc.Default.GetInstance<AboutPageViewModel>();
        public static SurveyPageViewModel SurveyPageViewModel =>
			SimpleIoc.Default.GetInstance<SurveyPageViewModel>();
        public static SettingsPageViewModel SettingsPageViewModel =>
			SimpleIoc.Default.GetInstance<SettingsPageViewModel>();
        public static TraitDataPickerPageViewModel TraitDataPickerPageViewModel =>
			SimpleIoc.Default.GetInstance<TraitDataPickerPageViewModel>();

        public static void Register ()
        {
            SimpleIoc.Default.Register<SettingsPageViewModel>();
            SimpleIoc.Default.Register<TraitDataPickerPageViewModel> ();
            SimpleIoc.Default.Register<AboutPageViewModel>();
            SimpleIoc.Default.Register<SurveyPageViewModel> ();
        }
    }
}
