/*
 * View model for one survey response page: its question number, the questions passed in with
 * matched traits, and a renderer list that starts empty.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Galsanex.ViewModel.TraitDataValues;
using GalsanexCore.Traits;

namespace Galsanex.Views.Popup
{
	[DebuggerDisplay("Title = {Title}")]
    public class SurveyResponsePageViewModel : PageViewModelBase
	{
		#region Constructor
		public SurveyResponsePageViewModel
			(int questionNumber,
			List<Galsanex.ResponseGroups.Question> questionsWithMatchedTraits)
		{
			QuestionNumber = questionNumber;
			Renderers = new List<ITraitDataDisplayView>();
			// The caller's list is stored as is, so later changes to it show through Questions.
			Questions = questionsWithMatchedTraits;
		}
        #endregion

        #region Public Properties
        public int QuestionNumber { get; }
        public List<ITraitDataDisplayView> Renderers { get; set; }
        /// <summary>
        /// Each page gets its own navigation buttons and switch context.
        /// </summary>
        public NavigationButtonsViewModel NavButtons { get; } = new NavigationButtonsViewModel();
        public PageSwitchContext SwitchContext { get; } = new PageSwitchContext();
		public List<Galsanex.ResponseGroups.Question> Questions { get; }
		#endregion
	}
}
