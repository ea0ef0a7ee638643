/*
 * Wraps a button configuration parameter so that clicking it runs one of the parameter's actions
 * against the host's current receiver. The click command builds one notification action per
 * parameter action. When there is a confirm text or more than one action, the user picks from a
 * blocking notification; otherwise the single action runs directly. Each action shows progress,
 * runs, raises Clicked, and on an exception logs it and shows an error toast. The button holds no
 * editable value, so it reports valid and unchanged and its change-tracking methods do nothing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.Configuration.Parameters;

public class ButtonParameterViewModel : ReceiverConfigurationParameterViewModel<ButtonConfigurationParameter>
{
    private readonly IGnssReceiverHost _receiverHost;

    public ButtonParameterViewModel(ButtonConfigurationParameter parameter, IGnssReceiverHost receiverHost) : base(parameter)
    {
        _receiverHost = receiverHost;
        parameter.LabelChanged += ParameterOnLabelChanged;
        // Runs the handler once so ButtonTitle is filled at construction, before any LabelChanged
        // event has fired.
        ParameterOnLabelChanged(this, EventArgs.Empty);
    }

    private void ParameterOnLabelChanged(object sender, EventArgs e)
    {
        // Falls back to DisplayName when the label is null, empty or whitespace.
        ButtonTitle = string.IsNullOrWhiteSpace(Parameter.Label) ? Parameter.DisplayName : Parameter.Label;
    }

    public override bool HasChanges => false;

    public bool IsInvalid => !IsValid;

    public override bool IsValid => true;

    private NotificationAction MakeNotification(ButtonConfigurationParameter.ButtonAction t)
        => NotificationAction.ForAction(async () =>
        {
            var progress = await ProgressMessage.ShowAsync();
            try
            {
                Logger.LogInformation("Executing receiver configuration button parameter: {0}", t.Label);
                // The action receives whatever receiver the host reports as current at click time,
                // not at construction.
                await t.Action(_receiverHost.Current);
                // Clicked is raised only after the action completes without throwing.
                await Clicked.InvokeAsync(this, null);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to click button '{0}' on config parameter '{1}'", t.Label, ButtonTitle);
                await ToastNotification.ShowError(string.Format(StringResources.ButtonParameter_FailedToPerformFormat, Parameter.Label));
            }
            // Reached after success and after a caught failure, because the catch does not
            // rethrow.
            await progress.Hide();
        }, t.Label, true);
    
    private AsyncRelayCommand? _buttonClickCommand;
    /// <summary>
    /// Created lazily on first read and reused afterwards.
    /// </summary>
    public AsyncRelayCommand ButtonClickCommand => _buttonClickCommand ??= new AsyncRelayCommand(OnButtonClick);

    private string? _buttonTitle;
    public string? ButtonTitle
    {
        get => _buttonTitle;
        set => SetProperty(ref _buttonTitle, value);
    }

    public event EventHandler<AsyncEventArgs>? Clicked;

    private async Task OnButtonClick()
    {
        var notifications = Parameter.Actions
            .Select(t => MakeNotification(t))
            .ToList();

        // Block UI until selection
        if (Parameter.ConfirmMessageText is not null || Parameter.Actions.Count > 1)
        {
            // Without confirm text, a generic select-an-option prompt is shown with one choice per
            // action.
            var userChoice = await BlockingUserNotification.ShowNormal(
                Parameter.ConfirmMessageText ?? StringResources.ButtonParameter_SelectAnOption,
                Parameter.ConfirmMessageCaption, notifications.ToArray());
            // ShowNormal yields a second task, which is awaited here as well, so the click does
            // not finish until that task completes.
            await userChoice;
        }
        else
        {
            Logger.LogDebug("Executing button action without confirmation text");
            // Reached only with no confirm text and at most one action. If Actions is empty,
            // notifications[0] throws ArgumentOutOfRangeException. The cast requires the command
            // to implement IAsyncCommand.
            await ((AsyncAwaitBestPractices.MVVM.IAsyncCommand)notifications[0].Command).ExecuteAsync();
        }
    }

    public override void CommitChanges(bool updateOriginal = true)
    {
        // NOP
    }

    public override void Refresh()
    {
        // NOP
    }

    public override void Undo()
    {
        // NOP
    }
}
