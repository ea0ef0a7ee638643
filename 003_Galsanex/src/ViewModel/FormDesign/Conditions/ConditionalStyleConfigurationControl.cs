/*
 * Data control for the set-style action: the style is edited through an EditStyleViewModel, and
 * the saved action data is that editor's StyleData rather than Value.
 */
using LorroMex.Logging;
using Galsanex.Ioc;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;

namespace Galsanex.ViewModel.FormDesign.Conditions
{
    public class ConditionalStyleConfigurationControl : ConditionalActionDataViewModel<StyleMetaData>
    {
        public ConditionalStyleConfigurationControl(ITemplateStorage storage, ILogger logger, IAnalytics analytics)
        {
            StyleViewModel = new EditStyleViewModel(analytics, storage, logger);
        }

        #region ConditionalActionDataViewModel Overrides

        public override string DisplayValue => "set record style";

        #endregion ConditionalActionDataViewModel Overrides

        public EditStyleViewModel StyleViewModel { get; }

        public override object GetConditionalActionData()
        {
            // Commits first so pending edits are in StyleData before it is returned.
            StyleViewModel.CommitStyleData();
            return StyleViewModel.StyleData;
        }
    }
}
