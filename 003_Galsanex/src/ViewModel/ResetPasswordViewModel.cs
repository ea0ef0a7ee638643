using System;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel; using DorneBex.Mvvm.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

/// View model to handle reseting the user user password.
public class ResetPasswordViewModel : ScreenViewModel<ResetPasswordMessage>
{
    /// The logger for the class
    private readonly ILogger _logger;

    /// The backing field for the close command
    private AsyncCommand _closeCommand;

    /// The backin field for if the token has been validated
    private bool _isTokenValidated;

    /// The backing field for the next command
    private AsyncCommand _nextCommand;

    /// The backing field for the current view state
    private ViewState _state;

    /// The backing field for the current password reset token
    private string _token;

    /// The backing field for the username
    private string _username;

    /// The email hint
    private string _emailHint = string.Empty;

    /// Creates a new view model instance
    public ResetPasswordViewModel(ILogger logger)
    {
        // Only the logger is passed in; the password view model is created here and owned by this
        // instance for its whole life.
        _logger = logger;
        PasswordViewModel = new PasswordViewModel();
        // Validation results from the nested password view model are routed into OnValidated so
        // the visibility, header, button text and NextCommand state refresh together with this
        // view model's own validation.
        PasswordViewModel.PropertyValidated += WhenPropertyValidated;
    }

    /// The password view model responsible for validating and changing the users password
    public PasswordViewModel PasswordViewModel { get; }

    /// Flags if the supplied token in the <see cref="ResetPasswordViewModel.Token"/> property
    /// have been successfully validated to be a valid token to reset the users password
    public bool IsTokenValidated
    {
        get => _isTokenValidated;
        set => Set(ref _isTokenValidated, value);
    }

    /// Command to close the view
    public ICommand CloseCommand => _closeCommand ??= new AsyncCommand(() => Message.Hide());

    /// Returns the visibility of the email input.
    public bool ShowEmailInput => State == ViewState.SendEmail;

    /// Returns the visibility of the token input.
    public bool ShowTokenInput => State == ViewState.ValidateToken;

    /// Returns the visibility of the password input.
    public bool ShowPasswordInput => State == ViewState.ResetPassword;

    /// The header message text based on the current view state.
    public string HeaderMessage => State switch
    {
        ViewState.SendEmail => StringResources.PasswordResetProvideAccountNameMessage,
        ViewState.ValidateToken => string.IsNullOrEmpty(_emailHint)
            ? StringResources.PasswordResetProvideTokenMessage
            : StringResources.PasswordResetProvideTokenMessage + ":" + Environment.NewLine + _emailHint,
        ViewState.ResetPassword => StringResources.PasswordResetProvidePasswordMessage,
        _ => throw new ArgumentOutOfRangeException()
    };

    /// The current view state of the user email password reset workflow
    public ViewState State
    {
        get => _state;
        set => Set(ref _state, value);
    }

    /// The current password reset token.
    public string Token
    {
        get => _token;
        set => Set(ref _token, value);
    }

    /// Returns the text for the button that will change depending on the current view state.
    public string NextButtonText => State switch
    {
        ViewState.SendEmail => "continue",
        ViewState.ValidateToken => "continue",
        ViewState.ResetPassword => "reset password",
        _ => throw new ArgumentOutOfRangeException()
    };

    /// Command to progress the UI to the next step in the password reset workflow.
    public AsyncCommand NextCommand => _nextCommand ??= new AsyncCommand(Next, _ => CanGoNext());

    /// The currently provided username
    public string Username
    {
        get => _username;
        set => Set(ref _username, value);
    }


    /// Wires up the property changed scenarios
    private void WhenPropertyValidated(object sender, PropertyValidatedEventArgs e)
    {
        OnValidated(e.PropertyName);
    }

    /// <inheritdoc />
    protected override void OnValidated(string propertyName)
    {
        base.OnValidated(propertyName);

        // Every property derived from State is raised here, because State's setter notifies only
        // State itself and the bound UI would otherwise keep showing the previous step.
        RaisePropertyChanged(nameof(ShowEmailInput));
        RaisePropertyChanged(nameof(ShowTokenInput));
        RaisePropertyChanged(nameof(ShowPasswordInput));
        RaisePropertyChanged(nameof(HeaderMessage));
        RaisePropertyChanged(nameof(NextButtonText));

        // This refreshes CanGoNext; it assumes NextCommand has already been read once, since the
        // field stays null until then.
        _nextCommand.InvalidateCanExecute();
    }


    /// Handle navigating through the steps when the next button is pressed
    private async Task Next()
    {
        // The progress message is disposed when this method returns, whether GoNext finishes or
        // throws.
        await using var msg = await ProgressMessage.ShowAsync().ConfigureAwait(false);
        // GoNext runs on a thread-pool thread, so the progress UI stays responsive while it works.
        await Task.Run(GoNext).ConfigureAwait(false);
    }

    /// Checks if the user can go to the next step in the password reset workflow.
    private bool CanGoNext() => State switch
    {
        ViewState.SendEmail => !string.IsNullOrEmpty(Username),
        ViewState.ValidateToken => !string.IsNullOrEmpty(Token),
        ViewState.ResetPassword => !string.IsNullOrEmpty(PasswordViewModel.Password) &&
                                             !PasswordViewModel.PropertyHasErrors(nameof(PasswordViewModel.Password)) &&
                                             !string.IsNullOrEmpty(PasswordViewModel.ConfirmPassword) &&
                                             !PasswordViewModel.PropertyHasErrors(nameof(PasswordViewModel.ConfirmPassword)),
        _ => false
    };

    /// Moving to the next step in the password reset is no longer supported
    private Task GoNext()
    {
        throw new NotSupportedException("Don't need this anymore, get rid of it");
    }


    /// <inheritdoc />
    public override async Task OnAppeared(ResetPasswordMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        // The token and validation flag are cleared through their fields, so no change
        // notification is raised for them; only State notifies.
        _isTokenValidated = false;
        _token = "";
        State = ViewState.SendEmail;

        // The check uses the message argument, but the value is read from Message. Username is
        // left as it was when the incoming value is blank.
        if (!string.IsNullOrWhiteSpace(message.Username))
        {
            Username = Message.Username;
        }
    }


    /// The supported view states in the reset password process
    public enum ViewState
    {
        /// Send the users the email with the password reset token
        SendEmail,

        /// Has the user validate the token to begin the reset password process
        ValidateToken,

        /// DO the UI updates to reset the users account password.
        ResetPassword
    }
}
