/*
 * Abstract base for one step of the condition editor. It holds the step's header, action-button
 * text, error message and loaded flag, and reads Storage and App from the editor view model that
 * hosts it. The action button is one async command built on first use from the virtual click and
 * can-execute members; by default it does nothing and stays disabled. The host calls Load the
 * first time a step becomes current and then sets IsLoaded. On back navigation the host asks
 * GoBack first and changes step only when it returns false.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

public abstract class EditRecordTypeConditionStep : ViewModelBase
{
    private AsyncRelayCommand _actionButtonCommand;

    private string _actionButtonText;

    private string _errorMessage;

    private string _headerText;

    private bool _isLoaded;

    /// <summary>
    /// Starts true, and nothing in this class changes it.
    /// </summary>
    private bool _hasNextStep = true;

    protected EditRecordTypeConditionStep(RecordTypeConditionEditorViewModel host)
        : base(host.Logger)
    {
        Host = host;
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public RecordTypeConditionEditorViewModel Host { get; }

    public ITemplateStorage Storage => Host.Storage;

    public IApplication App => Host.App;

    public string ActionButtonText
    {
        get => _actionButtonText;
        set => SetProperty(ref _actionButtonText, value);
    }

    public string HeaderText
    {
        get => _headerText;
        set => SetProperty(ref _headerText, value);
    }

    /// <summary>
    /// Built once and reused. Its enabled state comes from CanExecuteActionButton, which
    /// CommunityToolkit re-queries only when NotifyCanExecuteChanged is called on the command.
    /// </summary>
    public AsyncRelayCommand ActionButtonCommand =>
        _actionButtonCommand ??= new AsyncRelayCommand(OnActionButtonClick, CanExecuteActionButton);

    public bool IsLoaded
    {
        get => _isLoaded;
        set => SetProperty(ref _isLoaded, value);
    }

    public bool HasNextStep
    {
        get => _hasNextStep;
        set => SetProperty(ref _hasNextStep, value);
    }

    /// <summary>
    /// Runs while IsLoaded is false; the host sets IsLoaded afterwards, so for a given step
    /// instance this normally runs once.
    /// </summary>
    public virtual Task Load()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The default of false keeps the action button disabled until a subclass says otherwise.
    /// </summary>
    protected virtual bool CanExecuteActionButton()
    {
        return false;
    }

    protected virtual Task OnActionButtonClick()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Return true when the step handled back itself, such as undoing an inner state; false lets
    /// the host pop to the previous step or close the editor.
    /// </summary>
    public virtual bool GoBack()
    {
        return false;
    }
}
