/*
 * Edits a trait's custom key list and its multi-value flag. One dialog view model is built for
 * each stored key, and each is subscribed to Deleted so it can remove itself. Adding opens a fresh
 * dialog, and its Hidden handler adds the view model only if it was not deleted and OK set its
 * text. HasChanges compares the list with the stored metadata in order. CommitChanges writes the
 * keys and the flag back into the metadata.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public class CustomKeysConfigurationControl : EditControlViewModel
{
    public CustomKeysConfigurationControl(ITraitConfiguration trait) : base(trait, StringResources.Config_CustomKeys)
    {
        // Missing metadata or a missing key array gives an empty list.
        var customKeys = Trait.MetaData?.CustomKeys ?? [];
        CustomKeys = [];

        foreach (var k in customKeys)
        {
            AddCustomKey(CustomKeyConfigurationViewModel.Create(k));
        }

        // Missing metadata counts as multi-value; only a stored false turns it off.
        IsMultiValue = Trait.MetaData?.IsMultiValue != false;
    }

    public IApplication App => Parent.App;

    public ObservableCollection<CustomKeyConfigurationViewModel> CustomKeys { get; }

    private AsyncRelayCommand? _addCustomKeyCommand;

    public AsyncRelayCommand AddCustomKeyCommand => _addCustomKeyCommand ??= new AsyncRelayCommand(AddCustomKey, CanAddCustomKeys);

    private bool CanAddCustomKeys()
    {
        // Limits the list to 10 keys.
        if (CustomKeys.Count < 10)
            return true;
        else
            return false;
    }

    private async Task AddCustomKey()
    {
        // Only shows a warning; the dialog still opens afterwards.
        if (CustomKeys.Any(k => string.IsNullOrEmpty(k.KeyValue)))
        {
            await ToastNotification.ShowWarning(StringResources.CustomKeys_KeyValueCannotBeEmpty);
        }

        var msg = new CustomKeyConfigurationMessage();

        // A local function so it can unsubscribe itself; it runs once, when the dialog hides.
        async void handler(object? sender, EventArgs args)
        {
            msg.Hidden -= handler;
            if (msg.Delete)
                return;
            var viewModel = msg.ViewModel;
            // DisplayKey is set only by OK, so a new dialog closed without OK stays empty and is
            // not added.
            if (string.IsNullOrEmpty(viewModel?.Key.DisplayKey))
                return;

            // Stops the same view model from being added twice.
            if (!CustomKeys.Contains(viewModel))
                await App.InvokeOnUIAsync(() => AddCustomKey(viewModel));
        }

        msg.Hidden += handler;
        await msg.Show();
    }

    private void AddCustomKey(CustomKeyConfigurationViewModel viewModel)
    {
        viewModel.Deleted += OnDeleted;
        CustomKeys.Add(viewModel);
    }

    private void OnDeleted(object? sender, EventArgs e)
    {
        var deleted = (CustomKeyConfigurationViewModel)sender!;

        // The removal goes through App.InvokeOnUI, the same way the Hidden handler sends its
        // additions.
        App.InvokeOnUI(() =>
        {
            CustomKeys.Remove(deleted);
        });
    }

    public override bool HasChanges
    {
        get
        {
            var originalKeys = Trait.MetaData?.CustomKeys;
            // A missing stored array counts as a change, even when the list is empty.
            if (originalKeys == null)
                return true;

            if (originalKeys.Length != CustomKeys.Count)
                return true;

            if (IsMultiValue != Trait.MetaData?.IsMultiValue)
                return true;

            // Order matters: the same keys in a different order count as changed; each pair is
            // compared by record value.
            for (int i = 0; i < originalKeys.Length; i++)
            {
                if (originalKeys[i] != CustomKeys[i].Key)
                    return true;
            }

            return false;
        }
    }

    private bool _isMultiValue;
    public bool IsMultiValue
    {
        get => _isMultiValue;
        set => SetProperty(ref _isMultiValue, value);
    }

    /// <summary>
    /// Saves a null key array when the list is empty rather than an empty array; each key is saved
    /// as its dialog's OK last set it, so text left in a dialog closed without OK is not saved.
    /// </summary>
    public override async Task CommitChanges()
    {
        await DetermineEditMode();
        // The with expression copies the existing metadata and keeps its other fields, or starts
        // from a new default instance.
        Trait.MetaData = (Trait.MetaData ?? new()) with
        {
            CustomKeys = CustomKeys.Count == 0 ? null : CustomKeys.Select(k => k.Key).ToArray(),
            IsMultiValue = IsMultiValue,
        };
    }
}
