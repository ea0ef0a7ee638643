/*
 * Holds the edit state for one custom key: Key is the saved record, and KeyValue is the text being
 * typed in the dialog. OK rejects text longer than four characters, copies the text into a new Key
 * record and hides the dialog. Close puts the old text back, so the edit is dropped. Delete flags
 * the message before hiding it and raises Deleted, which the owning control uses to remove this
 * entry.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.MetaData;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public class CustomKeyConfigurationViewModel : ScreenViewModel<CustomKeyConfigurationMessage>
{
    /// <summary>
    /// Starts the edit text from the key's display text; used for keys loaded from stored metadata.
    /// </summary>
    private CustomKeyConfigurationViewModel(CustomKey key)
    {
        Key = key;
        KeyValue = key.DisplayKey;
    }

    /// <summary>
    /// A new key with empty display text; KeyValue stays null, so OK starts disabled.
    /// </summary>
    public CustomKeyConfigurationViewModel()
    {
        Key = new CustomKey(string.Empty);
    }

    public CustomKey Key { get; private set; }

    private AsyncRelayCommand? _viewDialogCommand;

    /// <summary>
    /// Creates a message on the first show, so the same dialog can be opened again later for an
    /// existing key.
    /// </summary>
    public AsyncRelayCommand ViewDialogCommand => _viewDialogCommand ??= new AsyncRelayCommand(ShowDialog);

    private string? _keyValue;
    public string? KeyValue
    {
        get => _keyValue;
        set
        {
            if (SetProperty(ref _keyValue, value))
            {
                // Only acts once the OK command exists; it re-checks CanSelectOk, so OK turns on
                // as soon as text is entered.
                _selectOkCommand?.InvalidateCanExecute();
            }
        }
    }

    private AsyncRelayCommand? _deleteCommand;

    public AsyncRelayCommand DeleteCommand => _deleteCommand ??= new AsyncRelayCommand(Delete);

    private AsyncRelayCommand? _closeCommand;

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    private AsyncRelayCommand? _selectOkCommand;

    public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(SelectOk, CanSelectOk);

    private Task Close()
    {
        // Closed without OK, the list shows the key's text again instead of the discarded edit.
        KeyValue = Key.DisplayKey;
        return Message.Hide();
    }

    private async Task ShowDialog()
    {
        // With no message yet, OnAppeared attaches a new one that wraps this view model before
        // Show is called.
        if (Message == null)
            await OnAppeared(new CustomKeyConfigurationMessage(this)).ConfigureAwait(false);

        await Message!.Show().ConfigureAwait(false);
    }

    private bool CanSelectOk()
    {
        if (string.IsNullOrEmpty(KeyValue))
            return false;

        return true;
    }

    private async Task SelectOk()
    {
        // Text longer than four characters is refused with a toast and the dialog stays open:
        // "ABCDE" (5) fails, "ABCD" passes.
        if (KeyValue?.Length > 4)
        {
            await ToastNotification.ShowError(StringResources.CustomKeys_KeyTextMustBeLessThan5Characters);
            return;
        }

        UpdateKey();
        if (Message != null)
            await Message.Hide().ConfigureAwait(false);
    }

    public CustomKey UpdateKey()
    {
        // The record is replaced, not changed in place; the control's HasChanges compares keys by
        // record value.
        Key = Key with { DisplayKey = KeyValue! };
        return Key;
    }

    public static CustomKeyConfigurationViewModel Create(CustomKey item)
    {
        return new CustomKeyConfigurationViewModel(item);
    }
    public event EventHandler? Deleted;

    private async Task Delete()
    {
        if (Message != null)
        {
            // Set before Hide so the Hidden handler sees the flag.
            Message.Delete = true;
            await Message.Hide();
        }
        // Raised even when there is no message; the control's OnDeleted removes this entry.
        Deleted?.Invoke(this, EventArgs.Empty);
    }
}
