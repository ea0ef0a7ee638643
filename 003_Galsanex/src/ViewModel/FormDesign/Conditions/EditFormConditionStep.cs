/*
 * This is the abstract base for each step of the condition editor. It holds the shared host and
 * reads Logger, Storage and App through it on every access. It provides bindable header text,
 * button text, an error message, a loaded flag and a next-step flag. Subclasses override Load,
 * CanExecuteActionButton and OnActionButtonClick, and the defaults load nothing, disable the
 * button and do nothing on click.
 */
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using GalaSoft.MvvmLight;
using LorroMex.Logging;
using Galsanex.Storage.Template;


namespace Galsanex.ViewModel.FormDesign.Conditions
{
	public abstract class EditFormConditionStep : ViewModelBase
	{
		#region Fields

		/// <summary>
		///		The error message for this step
		/// </summary>
		private string? _errorMessage;

		/// <summary>
		///		<see cref="ActionButtonCommand"/>
		/// </summary>
		private AsyncCommand? _actionButtonCommand;

		/// <summary>
		///		<see cref="ActionButtonText"/>
		/// </summary>
		private string? _actionButtonText;

		/// <summary>
		///		<see cref="HeaderText"/>
		/// </summary>
		private string? _headerText;

		/// <summary>
		///		<see cref="IsLoaded"/>
		/// </summary>
		private bool _isLoaded;

		/// <summary>
		///		<see cref="HasNextStep"/>
		/// </summary>
		private bool _hasNextStep = true;

		#endregion

		#region Constructors

		protected EditFormConditionStep(FormConditionEditorViewModel host)
		{
			Host = host;
		}

		#endregion

		#region Properties

		/// <summary>
		///		The error message for this step
		/// </summary>
		public string? ErrorMessage
		{
			get => _errorMessage;
			set => Set(ref _errorMessage, value);
		}

		public FormConditionEditorViewModel Host { get; }
		public ILogger Logger => Host.Logger;

		public ITemplateStorage Storage => Host.Storage;

		public IApplication App => Host.App;

		public string? ActionButtonText
		{
			get => _actionButtonText;
			set => Set(ref _actionButtonText, value);
		}

		public string? HeaderText
		{
			get => _headerText;
			set => Set(ref _headerText, value);
		}

		/// <summary>
		/// The command is built on first access from the two virtual methods, so a subclass's
		/// overrides decide when the button is enabled and what it does.
		/// </summary>
		public AsyncCommand ActionButtonCommand =>
			_actionButtonCommand ??= new AsyncCommand(OnActionButtonClick, CanExecuteActionButton);

		public bool IsLoaded
		{
			get => _isLoaded;
			set => Set(ref _isLoaded, value);
		}

		public bool HasNextStep
		{
			get => _hasNextStep;
			// Defaults to true through the field initializer, and the last step sets it to false.
			set => Set(ref _hasNextStep, value);
		}

		#endregion

		#region Methods

		public virtual Task Load()
		{
			return Task.CompletedTask;
		}

		protected virtual bool CanExecuteActionButton(object arg)
		{
			return false;
		}

		protected virtual Task OnActionButtonClick()
		{
			return Task.CompletedTask;
		}

		public virtual bool GoBack()
		{
			return false;
		}

		#endregion
	}
}
