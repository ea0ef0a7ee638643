/*
 * Holds the state of a dismissible card. Show fills every field and makes the card visible, and
 * Dismiss hides it, clears the target record type id and raises Dismissed. Every property has a
 * private setter, so Show and Dismiss are the only ways to change them.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

/// <summary>
/// Lightweight, non-modal view model for a coachmark card. It owns the title, body, and visibility;
/// dismissal happens through Dismiss.
/// </summary>
public sealed class CoachmarkViewModel : ViewModelBase {
    private bool _isVisible;
    private string _title = string.Empty;
    private string _body = string.Empty;
    private bool _isSuccess;
    private string _targetRecordTypeId;

    RelayCommand _dismissCommand;

    public event EventHandler Dismissed;

    public bool IsVisible {
        get => _isVisible;
        private set => SetProperty(ref _isVisible, value);
    }

    public string Title {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string Body {
        get => _body;
        private set => SetProperty(ref _body, value);
    }

    public bool IsSuccess {
        get => _isSuccess;
        private set => SetProperty(ref _isSuccess, value);
    }

    public string TargetRecordTypeId {
        get => _targetRecordTypeId;
        private set => SetProperty(ref _targetRecordTypeId, value);
    }

    public RelayCommand DismissCommand => _dismissCommand ??= new RelayCommand(Dismiss);

    /// <summary>
    /// Calling Show again while the card is visible replaces its content without raising Dismissed.
    /// </summary>
    public void Show(string title, string body, bool isSuccess, string targetRecordTypeId) {
        Title = title;
        Body = body;
        IsSuccess = isSuccess;
        TargetRecordTypeId = targetRecordTypeId;
        IsVisible = true;
    }

    public void Dismiss() {
        // Dismissing a hidden card does nothing, so Dismissed fires at most once per Show, even if
        // the command is invoked repeatedly.
        if (!IsVisible) {
            return;
        }

        IsVisible = false;
        TargetRecordTypeId = null;
        Dismissed?.Invoke(this, EventArgs.Empty);
    }
}
