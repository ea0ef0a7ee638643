using DynamicData;
using System.Threading.Tasks;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.ViewModel.Configuration
{
    /// <summary>
    /// Configuration page for spatial reference settings.
    /// </summary>
    public class SpatialReferenceConfigurationPage : ConfigurationsPageViewModel
    {
        private readonly SpatialReferenceConfigurationViewModel _viewModel;

        /// <summary>
        /// Creates a new SpatialReferenceConfigurationPage
        /// </summary>
        /// <param name="configurationsNavigator">the item navigator</param>
        public SpatialReferenceConfigurationPage(IConfigurationsPageNavigator configurationsNavigator) : base(configurationsNavigator)
        {
            // The same view model is kept so Initialize loads the instance already shown on the
            // page.
            _viewModel = new SpatialReferenceConfigurationViewModel(configurationsNavigator);
            ConfigurationsSource.Add(_viewModel);
        }

        /// <summary>
        /// Initializes the page when navigated to by loading its view model.
        /// </summary>
        public override Task Initialize()
        {
            // Loading is deferred to navigation rather than construction; the returned task
            // completes when the view model has loaded.
            return _viewModel.Load();
        }
    }
}
