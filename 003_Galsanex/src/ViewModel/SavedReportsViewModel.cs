/*
 * Shows saved quick filters and report templates together in one list, sorted alphabetically and
 * searchable, with edit and delete actions. OnAppeared shows a progress message while Load runs.
 * Load reads the quick filters from QuickFiltersViewModel and the templates stored under
 * "report_template", and wraps each one in a ReportTemplateViewModel. The complete set goes into
 * _masterList, and ReportTemplates holds the bound copy that search narrows. Searching and
 * deleting change both lists, so Load has to run first. Quick filters are deleted through
 * SaveFilterViewModel; templates are deleted only after a confirmation warning.
 */
#nullable enable
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel;

public class SavedReportsViewModel
    : ScreenViewModel<SavedReportsMessage>
{
    #region Fields

    private AsyncRelayCommand? _closeCommand;
    private AsyncRelayCommand<ReportTemplateViewModel>? _deleteCommand;
    private AsyncRelayCommand<ReportTemplateViewModel>? _editCommand;
    /// <summary>
    /// The complete, unfiltered set; it stays null until Load assigns it.
    /// </summary>
    private List<ReportTemplateViewModel> _masterList = null!;
    /// <summary>
    /// The displayed subset; search adds and removes items in place rather than replacing the
    /// collection.
    /// </summary>
    private ObservableCollection<ReportTemplateViewModel>? _reportTemplates;
    private string? _searchBoxText;

    #endregion Fields

    #region Constructors

    public SavedReportsViewModel(IApplication app, IProjectStorage storage, ILogger logger) : base(logger)
    {
        QuickFiltersViewModel = new QuickFiltersViewModel(storage, app, logger);
        Storage = storage;
    }

    #endregion Constructors

    #region Properties

    public IProjectStorage Storage { get; }

    public QuickFiltersViewModel QuickFiltersViewModel { get; }

    public ObservableCollection<ReportTemplateViewModel>? ReportTemplates
    {
        get => _reportTemplates;
        set => SetProperty(ref _reportTemplates, value);
    }

    #endregion Properties

    #region RelayCommands

    public AsyncRelayCommand CloseCommand => _closeCommand ?? (_closeCommand = new AsyncRelayCommand(Close));

    public string? SearchBoxText
    {
        get => _searchBoxText;
        set
        {
            // Filtering runs only when the text actually changes.
            if (SetProperty(ref _searchBoxText, value))
            {
                foreach (var reportTemplateViewModel in _masterList)
                {
                    // The match is a case-insensitive substring, so "rep" matches "Monthly
                    // Report". A null value removes every item, and an empty string keeps every
                    // item. Items that come back are appended at the end, so the displayed order
                    // then follows the order they were re-added in.
                    if (value != null
                        && reportTemplateViewModel.Text.ToLowerInvariant().Contains(value.ToLowerInvariant()))
                    {
                        if (!ReportTemplates!.Contains(reportTemplateViewModel))
                        {
                            ReportTemplates!.Add(reportTemplateViewModel);
                        }

                        continue;
                    }

                    if (ReportTemplates!.Contains(reportTemplateViewModel))
                    {
                        ReportTemplates!.Remove(reportTemplateViewModel);
                    }
                }
            }
        }
    }

    public AsyncRelayCommand<ReportTemplateViewModel> DeleteCommand =>
        _deleteCommand ?? (_deleteCommand = new AsyncRelayCommand<ReportTemplateViewModel>(Delete!));

    public AsyncRelayCommand<ReportTemplateViewModel> EditCommand =>
        _editCommand ?? (_editCommand = new AsyncRelayCommand<ReportTemplateViewModel>(ShowEdit!));

    private async Task ShowEdit(ReportTemplateViewModel item)
    {
        // The current message is captured so that this screen is shown again once the edit dialog
        // has hidden.
        var previousMsg = Message;
        await previousMsg.TryHide();
        var msg = new SaveFilterMessage(item);
        // The callback is registered before Show so that it is in place when the edit dialog
        // closes.
        msg.AfterHidden(async _ =>
        {
            await previousMsg.Show().ConfigureAwait(false);
        });

        await msg.Show();
    }

    #endregion RelayCommands

    #region Methods

    public override async Task OnAppeared(SavedReportsMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);
        var msg = await ProgressMessage.ShowAsync().ConfigureAwait(false);
        await Load().ConfigureAwait(false);
        await msg.Hide();
    }

    internal async Task Load()
    {
        await QuickFiltersViewModel.LoadQuickFilters();
        RecordType? recordType;
        var reports = (await Storage.GetSettings<ReportTemplate>("report_template")).ToArray();

        // With no quick filters and no templates, the list is cleared, the screen hides and a
        // toast explains why.
        if ((QuickFiltersViewModel.QuickFilters == null || QuickFiltersViewModel.QuickFilters.Count == 0) && !reports.Any())
        {
            ReportTemplates = null;
            if (Message != null)
            {
                await Message.Hide();
                await ToastNotification.Show(StringResources.SavedReports_NoReportFiltersFound);
            }

            return;
        }

        if (QuickFiltersViewModel.QuickFilters == null || QuickFiltersViewModel.QuickFilters.Count == 0)
        {
            _masterList = [];
        }
        else
        {
            _masterList = QuickFiltersViewModel.QuickFilters
                .Select(f => new ReportTemplateViewModel(f.Text, f.Key, f.Icon, Message!)
                {
                    Color = f.Color,
                })
                .ToList();
        }

        foreach (var item in reports)
        {
            // Record types are looked up one template at a time, each awaited in turn.
            recordType = await GetReportRecordType(item.Item1);
            // Item1 is the stored template and Item2 its display text; the icon falls back to
            // AppIcon.Form when no record type resolves.
            var vm = new ReportTemplateViewModel(item.Item2, item.Item1, recordType?.GetIcon() ?? AppIcon.Form, Message!);
            if (recordType != null)
            {
                vm.Color = recordType.Color;
            }

            _masterList.Add(vm);
        }

        // Ordinal, case-insensitive ordering, so "alpha" sorts before "Beta".
        _masterList.Sort((vm1, vm2) =>
        {
            return string.Compare(vm1.Text, vm2.Text, StringComparison.OrdinalIgnoreCase);
        });

        ReportTemplates = new ObservableCollection<ReportTemplateViewModel>(_masterList);
    }

    /// <summary>
    /// Uses FilterRecordTypeId when present. Otherwise it uses a record type only for exactly one
    /// related form that has no nested related forms, and returns null in every other case.
    /// </summary>
    private async Task<RecordType?> GetReportRecordType(ReportTemplate template)
    {
        if (template.FilterRecordTypeId != null)
        {
            return await Storage.LookupAsync<RecordType>(template.FilterRecordTypeId!);
        }

        if (template.RelatedForms is { Length: 1 })
        {
            var form = template.RelatedForms[0];
            if (form.RelatedForms == null || form.RelatedForms.Length == 0)
            {
                return await Storage.LookupAsync<RecordType>(form.RecordTypeId);
            }
        }

        return null;
    }

    private async Task Delete(ReportTemplateViewModel obj)
    {
        if (obj.IsQuickFilter)
        {
            // The filter is deleted through a SaveFilterViewModel whose message is never shown
            // here: OnAppeared loads it and DeleteCommand runs against it.
            SaveFilterMessage msg = null!;
            var vm = new SaveFilterViewModel(Storage, Logger);
            msg = new SaveFilterMessage(obj.QuickFilter, obj.Text);
            await vm.OnAppeared(msg).ConfigureAwait(false);
            await vm.DeleteCommand.ExecuteAsync(obj).ConfigureAwait(false);
            msg.AfterHidden(async a =>
            {
                // Items leave the lists only if InvalidateFilters is set when the message hides,
                // and the removal runs on the UI thread.
                if (msg.InvalidateFilters)
                {
                    await Storage.App.InvokeOnUIAsync(() =>
                    {
                        _masterList.Remove(obj);
                        ReportTemplates!.Remove(obj);
                    }).ConfigureAwait(false);
                }
            });
        }
        else
        {
            // For a template, nothing is deleted unless the user picks the Delete action; Cancel
            // does nothing.
            await UserNotification.ShowWarning(StringResources.SavedReports_ConfirmDeleteQuickFilter, StringResources.Delete + " " + obj.Text,
                NotificationAction.ForAction(() => ConfirmDelete(obj), StringResources.Delete, true),
                NotificationAction.NoOp(StringResources.Cancel));
        }
    }

    private async void ConfirmDelete(ReportTemplateViewModel toDelete)
    {
        // The setting is removed by the template's Text, then the item is dropped from both lists
        // so that it also disappears while a search is active.
        await Storage.DeleteSetting("report_template", toDelete.Text, Galsanex.Storage.SettingType.Program);
        _masterList.Remove(toDelete);
        ReportTemplates!.Remove(toDelete);
    }

    private async Task Close()
    {
        await Message.TryHide().ConfigureAwait(false);
    }

    #endregion Methods

}
